/*
 * Names the folders and files the program keeps under BackupWaechter in a target folder, and reads
 * back the target's id that the engine writes on its first run there.
 */
using System;
using System.IO;
using System.Text;

namespace TorsaNia
{
    /// <summary>Aufbau des Sicherungsordners im Ziel.</summary>
    public sealed class Layout
    {
        public readonly string Target, Root, Current, Versions, Manifests, Logs, SourceMapFile, ReadmeFile, IdFile, LockFile;

        public Layout(string targetDir)
        {
            Target = targetDir;
            Root = Path.Combine(targetDir, "BackupWaechter");
            Current = Path.Combine(Root, "aktuell");
            Versions = Path.Combine(Root, "versionen");
            Manifests = Path.Combine(Root, "pruefliste");
            Logs = Path.Combine(Root, "protokoll");
            SourceMapFile = Path.Combine(Root, "quellen.txt");
            ReadmeFile = Path.Combine(Root, "liesmich.txt");
            IdFile = Path.Combine(Root, "kennung.txt");
            LockFile = Path.Combine(Root, "sperre.txt");
        }

        /// <summary>Die Kennung aus "DWBACKUP-ID &lt;guid&gt;"; null, wenn die Datei fehlt, unlesbar oder anders aufgebaut ist.</summary>
        public string ReadId()
        {
            try
            {
                if (!Fs.FileExists(IdFile)) return null;
                string t = File.ReadAllText(PathUtil.Lp(IdFile), Encoding.UTF8).Trim();
                Guid g;
                if (t.StartsWith("DWBACKUP-ID ", StringComparison.Ordinal) && Guid.TryParseExact(t.Substring(12).Trim(), "D", out g))
                    return g.ToString("D");
            }
            catch { }
            return null;
        }
    }
}
