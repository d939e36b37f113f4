using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorsaNia
{
    // Prüfung: alle Dateien im Ziel gegen die Prüfliste prüfen.
    public sealed class VerifyResult
    {
        public bool NoManifest;
        public bool Aborted;
        public bool Cancelled;
        public string Message = "";
        public string ManifestRun = "";
        public string ManifestStatus = "";
        public int Total;
        public int Ok;
        public int Missing;
        public int SizeMismatch;
        public int HashMismatch;
        public int Unreadable;
        public int Extra;
        public long BytesRead;
        public readonly List<string> Problems = new List<string>();
        public readonly List<string> ExtraFiles = new List<string>();
        public string LogPath = "";

        public bool AllOk
        {
            get { return !NoManifest && !Aborted && Missing + SizeMismatch + HashMismatch + Unreadable == 0; }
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

    public static class Verifier
    {
        public static VerifyResult Verify(string target, Reporter rep, Func<DateTime> nowFn)
        {
            rep = rep ?? new Reporter();
            var v = new VerifyResult();
            var log = new List<string>();
            Action<string> line = s => { log.Add(s); rep.Line(s); };

            string tgt;
            try { tgt = PathUtil.Normalize(target); }
            catch (Exception ex) { v.Aborted = true; v.Message = "Ungültiger Pfad: " + ex.Message; return v; }
            if (!Fs.DirExists(tgt)) { v.Aborted = true; v.Message = "Das Ziel ist nicht erreichbar: " + tgt; return v; }

            var L = new Layout(tgt);
            Manifest man = Manifest.LoadLatest(L, out int damaged);
            if (man == null)
            {
                v.NoManifest = true;
                v.Message = "Im Ziel gibt es noch keine gültige Prüfliste. Bitte zuerst eine Sicherung machen.";
                return v;
            }
            v.ManifestRun = man.Run;
            v.ManifestStatus = man.Status;
            line("Prüfe " + man.Entries.Count + " Dateien gegen die Prüfliste vom Lauf " + man.Run +
                 (man.Status == "aborted" ? " (der Lauf war abgebrochen)" : "") +
                 (damaged > 0 ? "; " + damaged + " beschädigte Prüfliste(n) übergangen" : ""));

            long bytesTotal = man.Entries.Values.Sum(e => e.Size);
            long done = 0;
            int current = 0;
            foreach (var e in man.Entries.Values.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
            {
                if (rep.Cancel) { v.Aborted = true; v.Cancelled = true; v.Message = "Prüfung abgebrochen."; return v; }
                current++;
                v.Total++;
                string p = PathUtil.Combine(L.Current, e.Path);
                try
                {
                    var fi = new FileInfo(PathUtil.Lp(p));
                    if (!fi.Exists)
                    {
                        v.Missing++;
                        v.Problems.Add("fehlt: " + e.Path);
                        line("FEHLT: " + e.Path);
                        done += e.Size;
                        continue;
                    }
                    if (fi.Length != e.Size)
                    {
                        v.SizeMismatch++;
                        v.Problems.Add("Größe weicht ab: " + e.Path + " (Prüfliste " + e.Size + ", Ziel " + fi.Length + ")");
                        line("GRÖSSE ABWEICHEND: " + e.Path);
                        done += e.Size;
                        continue;
                    }
                    string h = PathUtil.HashFile(p, n => { done += n; v.BytesRead += n; }, () => rep.Cancel);
                    if (!string.Equals(h, e.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        v.HashMismatch++;
                        v.Problems.Add("Prüfsumme weicht ab (Inhalt beschädigt?): " + e.Path);
                        line("PRÜFSUMME ABWEICHEND: " + e.Path);
                        continue;
                    }
                    v.Ok++;
                }
                catch (OperationCanceledException)
                {
                    v.Aborted = true; v.Cancelled = true; v.Message = "Prüfung abgebrochen.";
                    return v;
                }
                catch (Exception ex)
                {
                    v.Unreadable++;
                    v.Problems.Add("nicht lesbar: " + e.Path + " (" + ex.Message + ")");
                    line("NICHT LESBAR: " + e.Path + " - " + ex.Message);
                }
                rep.Progress(bytesTotal > 0 ? (int)Math.Min(99, done * 100 / bytesTotal) : (int)(current * 100L / Math.Max(1, man.Entries.Count)), e.Path);
            }

            // zusätzliche Dateien im Ziel (nicht in der Prüfliste) zählen
            try
            {
                if (Fs.DirExists(L.Current))
                {
                    var stack = new Stack<string>();
                    stack.Push("");
                    while (stack.Count > 0)
                    {
                        string rel = stack.Pop();
                        foreach (var fe in Fs.ListDir(rel.Length == 0 ? L.Current : PathUtil.Combine(L.Current, rel)))
                        {
                            string rrel = rel.Length == 0 ? fe.Name : rel + "\\" + fe.Name;
                            if (fe.IsDir) stack.Push(rrel);
                            else if (!man.Entries.ContainsKey(rrel))
                            {
                                v.Extra++;
                                if (v.ExtraFiles.Count < 200) v.ExtraFiles.Add(rrel);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { line("Hinweis: zusätzliche Dateien konnten nicht ermittelt werden: " + ex.Message); }

            line(v.Summary());
            rep.Progress(100, "Fertig");

            try
            {
                var now = nowFn != null ? nowFn() : DateTime.Now;
                var log2 = Fs.UniquePath(PathUtil.Combine(L.Logs, "pruefung_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt"));
                Fs.EnsureParent(log2);
                File.WriteAllText(PathUtil.Lp(log2), string.Join("\r\n", log) + "\r\n", System.Text.Encoding.UTF8);
                v.LogPath = log2;
            }
            catch { }
            return v;
        }
    }

    // Wiederherstellungstest: Dateien aus dem Ziel in einen gewählten Testordner zurückholen (mit
    // denselben Unterordnern) und gegen die Prüfliste vergleichen. Das Ziel wird nie verändert; die
    // regulären Versionsordner bleiben unangetastet.
    public sealed class RestoreResult
    {
        public bool Aborted;
        public string Message = "";
        public string TestFolder = "";
        public int Selected;
        public int Ok;
        public int Mismatch;
        public int Failed;
        public long Bytes;
        public bool Sample;
        public readonly List<string> Problems = new List<string>();

        public bool AllOk { get { return !Aborted && Selected > 0 && Mismatch == 0 && Failed == 0; } }

        public string Summary()
        {
            if (Aborted) return Message;
            return string.Format(CultureInfo.CurrentCulture,
                "{0} von {1} Dateien {2}zurückgeholt und mit der Prüfliste verglichen: {3} identisch, {4} abweichend, {5} nicht zurückholbar. Testordner: {6}",
                Ok + Mismatch + Failed, Selected, Sample ? "(Stichprobe) " : "", Ok, Mismatch, Failed, TestFolder);
        }
    }

    public static class RestoreTester
    {
        public static RestoreResult Run(string target, string testParent, IList<string> sources,
            bool sample, int sampleCount, Reporter rep, Func<string, long> freeFn, Func<DateTime> nowFn, int seed)
        {
            rep = rep ?? new Reporter();
            var r = new RestoreResult { Sample = sample };

            string tgt, parent;
            try { tgt = PathUtil.Normalize(target); parent = PathUtil.Normalize(testParent); }
            catch (Exception ex) { r.Aborted = true; r.Message = "Ungültiger Pfad: " + ex.Message; return r; }
            if (!Fs.DirExists(tgt)) { r.Aborted = true; r.Message = "Das Ziel ist nicht erreichbar: " + tgt; return r; }
            if (!Fs.DirExists(parent)) { r.Aborted = true; r.Message = "Der Ordner für den Wiederherstellungstest existiert nicht: " + parent; return r; }

            var L = new Layout(tgt);
            if (PathUtil.IsSameOrInside(parent, tgt))
            {
                r.Aborted = true;
                r.Message = "Der Testordner darf nicht im Sicherungsziel liegen. Wählen Sie einen getrennten Ordner, zum Beispiel auf dem Desktop oder in %TEMP%.";
                return r;
            }
            if (sources != null)
                foreach (var s in sources)
                    if (!string.IsNullOrWhiteSpace(s) && PathUtil.IsSameOrInside(parent, s))
                    {
                        r.Aborted = true;
                        r.Message = "Der Testordner darf nicht in einem Quellordner liegen (" + s + "), sonst würde er beim nächsten Mal mitgesichert.";
                        return r;
                    }

            Manifest man = Manifest.LoadLatest(L, out _);
            if (man == null)
            {
                r.Aborted = true;
                r.Message = "Im Ziel gibt es noch keine gültige Prüfliste. Bitte zuerst eine Sicherung machen.";
                return r;
            }

            var all = man.Entries.Values.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
            if (all.Count == 0) { r.Aborted = true; r.Message = "Die Prüfliste enthält keine Dateien."; return r; }

            List<ManifestEntry> sel = all;
            if (sample && all.Count > sampleCount)
            {
                var rnd = new Random(seed);
                sel = all.OrderBy(x => rnd.Next()).Take(sampleCount).OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToList();
            }
            r.Selected = sel.Count;
            long need = sel.Sum(e => e.Size);
            var free = (freeFn ?? PathUtil.FreeSpace)(parent);
            if (free >= 0 && free < (long)(need * 1.05) + 10 * 1048576L)
            {
                r.Aborted = true;
                r.Message = "Zu wenig freier Platz für den Wiederherstellungstest: benötigt " + Fmt.Bytes(need) + ", frei " + Fmt.Bytes(free) + ". Wählen Sie eine Stichprobe oder einen anderen Ordner.";
                return r;
            }

            var now = nowFn != null ? nowFn() : DateTime.Now;
            string tf = Fs.UniquePath(PathUtil.Combine(parent, "Wiederherstellungstest_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)));
            try { Directory.CreateDirectory(PathUtil.Lp(tf)); }
            catch (Exception ex) { r.Aborted = true; r.Message = "Testordner kann nicht angelegt werden: " + ex.Message; return r; }
            r.TestFolder = tf;
            rep.Line("Wiederherstellungstest in: " + tf + " (" + sel.Count + " Dateien)");

            long done = 0;
            for (int i = 0; i < sel.Count; i++)
            {
                if (rep.Cancel) { r.Aborted = true; r.Message = "Wiederherstellungstest abgebrochen."; return r; }
                var e = sel[i];
                string src = PathUtil.Combine(L.Current, e.Path);
                string dst = PathUtil.Combine(tf, e.Path);
                try
                {
                    Fs.EnsureParent(dst);
                    File.Copy(PathUtil.Lp(src), PathUtil.Lp(dst), false);
                    string h = PathUtil.HashFile(dst, null, () => rep.Cancel);
                    var fi = new FileInfo(PathUtil.Lp(dst));
                    if (fi.Length != e.Size || !string.Equals(h, e.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        r.Mismatch++;
                        r.Problems.Add("weicht ab: " + e.Path);
                        rep.Line("ABWEICHEND: " + e.Path);
                    }
                    else r.Ok++;
                    r.Bytes += fi.Length;
                }
                catch (OperationCanceledException) { r.Aborted = true; r.Message = "Wiederherstellungstest abgebrochen."; return r; }
                catch (Exception ex)
                {
                    r.Failed++;
                    r.Problems.Add("nicht zurückholbar: " + e.Path + " (" + ex.Message + ")");
                    rep.Line("NICHT ZURÜCKHOLBAR: " + e.Path + " - " + ex.Message);
                }
                done += e.Size;
                rep.Progress((int)Math.Min(99, (i + 1) * 100L / sel.Count), e.Path);
            }
            rep.Progress(100, "Fertig");
            rep.Line(r.Summary());
            return r;
        }
    }
}
