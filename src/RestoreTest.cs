/*
 * Proves that backed-up files can be recovered by copying them from the target's current folder
 * into a new, separate test folder. Each copy's size and checksum are then checked against the
 * newest checksum list. RestoreTester.Run first refuses unusable folders, a test folder inside the
 * target or a source, an empty list and too little free space. It then takes all entries or a
 * seeded random sample, copies them one by one and tallies the outcome in a RestoreResult.
 * Progress and problem lines go to the Reporter, and the copies stay in the test folder
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorsaNia
{
    /// <summary>Ergebnis eines Wiederherstellungstests.</summary>
    public sealed class RestoreResult
    {
        /// <summary>
        /// Set on every refusal before copying and on cancellation, with the reason in Message.
        /// </summary>
        public bool Aborted;
        /// <summary>
        /// Without an abort, Ok + Mismatch + Failed ends up equal to this count.
        /// </summary>
        public int Selected;
        public int Ok;
        public int Mismatch;
        public int Failed;
        /// <summary>
        /// Size of the restored copies, including the copies that differ from the list.
        /// </summary>
        public long Bytes;
        public bool Sample;
        public string Message = "";
        public string TestFolder = "";
        public List<string> Problems = new List<string>();

        /// <summary>
        /// Needs at least one selected file, so an empty selection never passes.
        /// </summary>
        public bool AllOk { get { return !Aborted && Selected > 0 && Mismatch == 0 && Failed == 0; } }

        public string Summary()
        {
            if (Aborted) return Message;
            return string.Format(CultureInfo.CurrentCulture,
                "{0} von {1} Dateien {2}zurückgeholt und mit der Prüfliste verglichen: {3} identisch, {4} abweichend, {5} nicht zurückholbar. Testordner: {6}",
                Ok + Mismatch + Failed, Selected, Sample ? "(Stichprobe) " : "", Ok, Mismatch, Failed, TestFolder);
        }
    }

    /// <summary>Prüft die Sicherung durch tatsächliches Zurückholen der Dateien.</summary>
    public static class RestoreTester
    {
        /// <param name="sources">Quellordner: der Testordner muss außerhalb von ihnen liegen.</param>
        public static RestoreResult Run(string target, string testParent, IList<string> sources, bool sample,
            int sampleCount, Reporter rep, Func<string, long> freeFn, Func<DateTime> nowFn, int seed)
        {
            // freeFn, nowFn and seed let the caller supply free space, clock and randomness; a
            // null freeFn uses PathUtil.FreeSpace and a null nowFn uses local time.
            rep = rep ?? new Reporter();
            var r = new RestoreResult { Sample = sample };

            string root, parent;
            try { root = PathUtil.Normalize(target); parent = PathUtil.Normalize(testParent); }
            catch (Exception e) { r.Aborted = true; r.Message = "Ungültiger Pfad: " + e.Message; return r; }
            if (!Fs.DirExists(root)) { r.Aborted = true; r.Message = "Das Ziel ist nicht erreichbar: " + root; return r; }
            if (!Fs.DirExists(parent)) { r.Aborted = true; r.Message = "Der Ordner für den Wiederherstellungstest existiert nicht: " + parent; return r; }

            var lay = new Layout(root);
            // A test folder inside the target would place restored copies within the backup
            // itself.
            if (PathUtil.IsSameOrInside(parent, root))
            {
                r.Aborted = true;
                r.Message = "Der Testordner darf nicht im Sicherungsziel liegen. Wählen Sie einen getrennten Ordner, zum Beispiel auf dem Desktop oder in %TEMP%.";
                return r;
            }
            if (sources != null)
                foreach (string raw in sources)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Blank source entries are skipped; any other source that contains the test
                    // folder stops the run.
                    if (PathUtil.IsSameOrInside(parent, raw))
                    {
                        r.Aborted = true;
                        r.Message = "Der Testordner darf nicht in einem Quellordner liegen (" + raw + "), sonst würde er beim nächsten Mal mitgesichert.";
                        return r;
                    }
                }

            int skipped;
            Manifest m = Manifest.LoadLatest(lay, out skipped);
            if (m == null)
            {
                r.Aborted = true;
                r.Message = "Im Ziel gibt es noch keine gültige Prüfliste. Bitte zuerst eine Sicherung machen.";
                return r;
            }
            var all = m.Entries.Values.OrderBy(delegate(ManifestEntry e) { return e.Path; }, StringComparer.OrdinalIgnoreCase).ToList();
            if (all.Count == 0) { r.Aborted = true; r.Message = "Die Prüfliste enthält keine Dateien."; return r; }

            List<ManifestEntry> sel = all;
            // A sample is taken only when asked for and the list is larger than sampleCount.
            // Entries are ordered by seeded random keys, the first sampleCount are taken, then
            // re-sorted by path, so the same seed and list always give the same sample. A
            // sampleCount of 0 selects nothing, and AllOk is then false.
            if (sample && all.Count > sampleCount)
            {
                var rnd = new Random(seed);
                sel = all.OrderBy(delegate(ManifestEntry x) { return rnd.Next(); }).Take(sampleCount)
                          .OrderBy(delegate(ManifestEntry e) { return e.Path; }, StringComparer.OrdinalIgnoreCase).ToList();
            }
            r.Selected = sel.Count;
            long need = sel.Sum(delegate(ManifestEntry e) { return e.Size; });
            var free = (freeFn ?? new Func<string, long>(PathUtil.FreeSpace))(parent);
            // Example: need 100 MiB requires at least 115 MiB free (105 MiB plus 10 MiB). A
            // negative free value skips the check.
            if (free >= 0 && free < (long)(need * 1.05) + 10 * 1024 * 1024)
            {
                r.Aborted = true;
                r.Message = "Zu wenig freier Platz für den Wiederherstellungstest: benötigt " + Fmt.Bytes(need) + ", frei " + Fmt.Bytes(free) + ". Wählen Sie eine Stichprobe oder einen anderen Ordner.";
                return r;
            }

            var now = nowFn != null ? nowFn() : DateTime.Now;
            // The folder name carries the time in invariant digits.
            string testDir = Fs.UniquePath(PathUtil.Combine(parent, "Wiederherstellungstest_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)));
            try { Directory.CreateDirectory(PathUtil.Lp(testDir)); }
            catch (Exception e) { r.Aborted = true; r.Message = "Testordner kann nicht angelegt werden: " + e.Message; return r; }
            r.TestFolder = testDir;
            rep.Line("Wiederherstellungstest in: " + testDir + " (" + sel.Count + " Dateien)");

            for (int i = 0; i < sel.Count; i++)
            {
                // A cancellation leaves the test folder and the copies made so far in place, and
                // TestFolder already names it.
                if (rep.Cancel) { r.Aborted = true; r.Message = "Wiederherstellungstest abgebrochen."; return r; }
                var entry = sel[i];
                string srcp, dstp;
                // Both paths are built from the same relative path, so the test folder mirrors the
                // target's layout.
                try { srcp = PathUtil.SafeCombineUnder(lay.Current, entry.Path); dstp = PathUtil.SafeCombineUnder(testDir, entry.Path); }
                catch (Exception e)
                {
                    r.Failed++;
                    r.Problems.Add("unsicherer Pfad: " + entry.Path + " (" + e.Message + ")");
                    rep.Line("UNSICHERER PFAD: " + entry.Path);
                    // Progress counts files, not bytes: the 3rd of 4 gives 75, capped at 99 until
                    // the end.
                    rep.Progress((int)Math.Min(99, (i + 1) * 100L / sel.Count), entry.Path);
                    continue;
                }
                try
                {
                    Fs.EnsureParent(dstp);
                    // With overwrite off, a file already at the destination makes the copy throw,
                    // and it then counts as Failed.
                    File.Copy(PathUtil.Lp(srcp), PathUtil.Lp(dstp), false);
                    // The copy is hashed, not the source, so the result shows what was actually
                    // recovered; the cancel callback surfaces as OperationCanceledException.
                    string h = PathUtil.HashFile(dstp, null, () => rep.Cancel);
                    var fi = new FileInfo(PathUtil.Lp(dstp));
                    // A wrong size or a wrong hash either one makes a mismatch.
                    if (fi.Length != entry.Size || !string.Equals(h, entry.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        r.Mismatch++;
                        r.Problems.Add("weicht ab: " + entry.Path);
                        rep.Line("ABWEICHEND: " + entry.Path);
                    }
                    else r.Ok++;
                    r.Bytes += fi.Length;
                }
                catch (OperationCanceledException)
                {
                    r.Aborted = true; r.Message = "Wiederherstellungstest abgebrochen."; return r;
                }
                catch (Exception e)
                {
                    // Failures to copy or to read the copy count as not recoverable, and the loop
                    // goes on.
                    r.Failed++;
                    r.Problems.Add("nicht zurückholbar: " + entry.Path + " (" + e.Message + ")");
                    rep.Line("NICHT ZURÜCKHOLBAR: " + entry.Path + " - " + e.Message);
                }
                rep.Progress((int)Math.Min(99, (i + 1) * 100L / sel.Count), entry.Path);
            }
            rep.Progress(100, "Fertig");
            rep.Line(r.Summary());
            return r;
        }
    }
}
