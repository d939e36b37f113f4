/*
 * The outcome of one backup run or preview: what was planned, done, skipped and failed. The engine
 * logs Summary last, and --geplant prints it.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TorsaNia
{
    /// <summary>Ergebnis eines Sicherungslaufs.</summary>
    public sealed class RunResult
    {
        public bool DryRun;
        public string RunName = "";
        public bool Aborted;
        public string AbortReason = "";
        /// <summary>Abgebrochen, bevor im Ziel etwas verändert wurde.</summary>
        public bool NothingChanged;
        /// <summary>Das Ziel ist nicht das bisherige; --neues-ziel bestätigt es.</summary>
        public bool NeedsConfirmation;
        public bool InsufficientSpace;
        public string TargetId = "";
        public List<string> Plan = new List<string>();
        public List<string> Skipped = new List<string>();
        public List<string> Failed = new List<string>();
        public List<string> Warnings = new List<string>();
        public long BytesPlanned, RequiredBytes, FreeBytes, BytesCopied;
        public int Copied, Updated, Unchanged, MovedToVersions, Hashed, DirsCreated, StaleTempMoved, FilesInManifest;
        public bool ManifestWritten;
        public string ManifestPath = "";
        public string LogPath = "";

        public string Summary()
        {
            if (Aborted) return "Sicherung abgebrochen: " + AbortReason;
            if (DryRun)
                return string.Format(CultureInfo.CurrentCulture,
                    "Probelauf: {0} neu, {1} zu aktualisieren, {3} unverändert, {4} in den Versionsordner zu verschieben; {2} zu kopieren. Es wurde nichts verändert.",
                    Copied, Updated, Fmt.Bytes(BytesPlanned), Unchanged, MovedToVersions);
            return string.Format(CultureInfo.CurrentCulture,
                "Sicherung fertig: {0} neu, {1} aktualisiert, {3} unverändert, {4} in den Versionsordner verschoben, {5} übersprungen, {6} fehlgeschlagen; {2} kopiert.",
                Copied, Updated, Fmt.Bytes(BytesCopied), Unchanged, MovedToVersions, Skipped.Count, Failed.Count);
        }
    }
}
