/*
 * Checks a backup target against its newest readable checksum list without changing any backed-up
 * file. Verifier.Verify loads the list through Layout and Manifest and visits every listed file in
 * path order. It sorts each file into missing, wrong size, wrong checksum, unreadable or fine,
 * then walks the current folder to count files the list does not name. Counts and problem texts
 * collect in a VerifyResult, and its Summary ends the run. Every reported line is also kept and
 * written as a log file in the target's log folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TorsaNia
{
    /// <summary>Ergebnis einer Prüfung.</summary>
    public sealed class VerifyResult
    {
        /// <summary>
        /// Set when the target has no valid checksum list; Summary then returns only Message and
        /// AllOk is false.
        /// </summary>
        public bool NoManifest;
        /// <summary>
        /// Set for a bad path, an unreachable target or a cancellation; the counts then cover only
        /// the entries visited before that.
        /// </summary>
        public bool Aborted;
        /// <summary>
        /// Set together with Aborted only when the user cancelled, which tells a cancellation apart
        /// from the other aborts.
        /// </summary>
        public bool Cancelled;
        public int Total;
        public int Ok;
        public int Missing;
        public int SizeMismatch;
        public int HashMismatch;
        public int Unreadable;
        /// <summary>
        /// Counts every unlisted file, even though ExtraFiles keeps at most 200 names.
        /// </summary>
        public int Extra;
        /// <summary>
        /// Grows only while hashing, so files rejected as missing or of wrong size add nothing.
        /// </summary>
        public long BytesRead;

        public string Message = "";
        public string ManifestRun = "";
        public string ManifestStatus = "";
        public List<string> Problems = new List<string>();
        public List<string> ExtraFiles = new List<string>();
        /// <summary>
        /// Stays empty when no log was written, which includes early returns and cancellation.
        /// </summary>
        public string LogPath = "";

        public bool AllOk
        {
            get
            {
                // Extra files do not count: a target with 3 unlisted files and no other problem is
                // still AllOk.
                return !NoManifest && !Aborted && (Missing + SizeMismatch + HashMismatch + Unreadable == 0);
            }
        }

        public string Summary()
        {
            if (NoManifest) return Message;
            if (Aborted) return Message;
            return string.Format(CultureInfo.CurrentCulture,
                "{0} Dateien in der Prüfliste: {1} in Ordnung, {2} fehlen, {3} mit falscher Größe, {4} mit abweichender Prüfsumme, {5} nicht lesbar. Zusätzliche Dateien im Ziel: {6}.",
                Total, Ok, Missing, SizeMismatch, HashMismatch, Unreadable, Extra);
        }
    }

    /// <summary>Prüft das Ziel gegen die Prüfliste; korrumpiert nichts.</summary>
    public static class Verifier
    {
        /// <summary>
        /// A null rep is replaced by a fresh Reporter; nowFn supplies the clock for the log file
        /// name, and null uses local time.
        /// </summary>
        public static VerifyResult Verify(string target, Reporter rep, Func<DateTime> nowFn = null)
        {
            rep = rep ?? new Reporter();
            var v = new VerifyResult();
            var lines = new List<string>();
            // Lines must go through Out rather than rep.Line to reach the log file written at the
            // end.
            Action<string> Out = delegate(string s) { lines.Add(s); rep.Line(s); };

            string root;
            try { root = PathUtil.Normalize(target); }
            catch (Exception e) { v.Aborted = true; v.Message = "Ungültiger Pfad: " + e.Message; return v; }
            if (!Fs.DirExists(root)) { v.Aborted = true; v.Message = "Das Ziel ist nicht erreichbar: " + root; return v; }

            var lay = new Layout(root);
            int skippedManifests;
            // Lists that could not be loaded are only counted here and mentioned in the first
            // report line.
            Manifest m = Manifest.LoadLatest(lay, out skippedManifests);
            if (m == null)
            {
                v.NoManifest = true;
                v.Message = "Im Ziel gibt es noch keine gültige Prüfliste. Bitte zuerst eine Sicherung machen.";
                return v;
            }
            v.ManifestRun = m.Run;
            v.ManifestStatus = m.Status;

            Out("Prüfe " + m.Entries.Count + " Dateien gegen die Prüfliste vom Lauf " + m.Run +
                (m.Status == "aborted" ? " (der Lauf war abgebrochen)" : "") + (skippedManifests > 0 ? "; " + skippedManifests + " beschädigte Prüfliste(n) übergangen" : ""));

            // The sum of listed sizes is the progress base; each entry's size reaches done exactly
            // once, either at once when the file is rejected or chunk by chunk while hashing.
            long totalBytes = m.Entries.Values.Sum(delegate(ManifestEntry e) { return e.Size; });
            long done = 0;
            int idx = 0;
            // Sorting by path, ignoring case, gives the same visiting order in report and log on
            // every run.
            foreach (var entry in m.Entries.Values.OrderBy(delegate(ManifestEntry x) { return x.Path; }, StringComparer.OrdinalIgnoreCase))
            {
                // Cancellation is checked before each file and also inside HashFile through its
                // callback, which surfaces below as OperationCanceledException.
                if (rep.Cancel) { v.Aborted = true; v.Cancelled = true; v.Message = "Prüfung abgebrochen."; return v; }
                idx++;
                v.Total++;
                string full;
                // A listed path that SafeCombineUnder rejects counts as unreadable and the loop
                // goes on.
                try { full = PathUtil.SafeCombineUnder(lay.Current, entry.Path); }
                catch (Exception e)
                {
                    v.Unreadable++;
                    v.Problems.Add("unsicherer Pfad in Prüfliste: " + entry.Path + " (" + e.Message + ")");
                    Out("UNSICHERER PFAD: " + entry.Path);
                    done += entry.Size;
                    continue;
                }
                try
                {
                    var fi = new FileInfo(PathUtil.Lp(full));
                    if (!fi.Exists)
                    {
                        v.Missing++;
                        v.Problems.Add("fehlt: " + entry.Path);
                        Out("FEHLT: " + entry.Path);
                        done += entry.Size;
                        continue;
                    }
                    // Size is compared before hashing, so a file of the wrong length is never
                    // read.
                    if (fi.Length != entry.Size)
                    {
                        v.SizeMismatch++;
                        v.Problems.Add("Größe weicht ab: " + entry.Path + " (Prüfliste " + entry.Size + ", Ziel " + fi.Length + ")");
                        Out("GRÖSSE ABWEICHEND: " + entry.Path);
                        done += entry.Size;
                        continue;
                    }
                    // The callback adds each chunk to done and BytesRead, so progress moves inside
                    // large files.
                    string h = PathUtil.HashFile(full, delegate(long n) { done += n; v.BytesRead += n; }, () => rep.Cancel);
                    // Case is ignored, so the same hash in upper- or lower-case hex still matches.
                    if (!string.Equals(h, entry.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        v.HashMismatch++;
                        v.Problems.Add("Prüfsumme weicht ab (Inhalt beschädigt?): " + entry.Path);
                        Out("PRÜFSUMME ABWEICHEND: " + entry.Path);
                    }
                    else v.Ok++;
                }
                catch (OperationCanceledException)
                {
                    // A cancellation raised while hashing ends the run the same way as the check
                    // at the top of the loop.
                    v.Aborted = true; v.Cancelled = true; v.Message = "Prüfung abgebrochen."; return v;
                }
                catch (Exception e)
                {
                    // Any other failure while reading counts as unreadable and does not stop the
                    // loop.
                    v.Unreadable++;
                    v.Problems.Add("nicht lesbar: " + entry.Path + " (" + e.Message + ")");
                    Out("NICHT LESBAR: " + entry.Path + " - " + e.Message);
                }
                // Example: totalBytes 200 and done 150 give 75, and the value is capped at 99
                // until the end. If all listed sizes are zero, the file count is used instead: the
                // 3rd of 4 entries gives 75.
                rep.Progress(totalBytes > 0 ? (int)Math.Min(99, done * 100 / totalBytes) : (int)(idx * 100L / Math.Max(1, m.Entries.Count)), entry.Path);
            }

            try
            {
                // Walks the current folder with a stack of relative paths, starting at "" for its
                // root. Names are joined with a backslash so they can be looked up as
                // checksum-list keys.
                if (Fs.DirExists(lay.Current))
                {
                    var stack = new Stack<string>();
                    stack.Push("");
                    while (stack.Count > 0)
                    {
                        string rel = stack.Pop();
                        foreach (var fe in Fs.ListDir(rel.Length == 0 ? lay.Current : PathUtil.Combine(lay.Current, rel)))
                        {
                            string cr = rel.Length == 0 ? fe.Name : rel + "\\" + fe.Name;
                            if (fe.IsDir) { stack.Push(cr); continue; }
                            if (!m.Entries.ContainsKey(cr))
                            {
                                v.Extra++;
                                if (v.ExtraFiles.Count < 200) v.ExtraFiles.Add(cr);
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Out("Hinweis: zusätzliche Dateien konnten nicht ermittelt werden: " + e.Message); }

            // The summary is the last line of the log.
            Out(v.Summary());
            rep.Progress(100, "Fertig");

            try
            {
                var now = nowFn != null ? nowFn() : DateTime.Now;
                // The name carries the time from nowFn in invariant digits: year, month, day, an
                // underscore, then hour, minute, second.
                string logp = Fs.UniquePath(PathUtil.Combine(lay.Logs, "pruefung_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt"));
                Fs.EnsureParent(logp);
                // Lines are joined with CRLF, with one after the last line; any failure here is
                // ignored and LogPath stays empty.
                File.WriteAllText(PathUtil.Lp(logp), string.Join("\r\n", lines) + "\r\n", Encoding.UTF8);
                v.LogPath = logp;
            }
            catch { /* Protokoll ist freiwillig */ }
            return v;
        }
    }
}
