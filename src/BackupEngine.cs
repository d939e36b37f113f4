/*
 * Makes one backup pass from one or more source folders into a target folder. The newest copy of
 * each file is kept under a per-source subfolder of the current tree. Replaced copies, files
 * deleted in the source and leftover temp files are moved into a versions folder for this run. Run
 * validates the paths, rejects overlapping source and target, checks the target's id file, takes
 * an exclusive lock file and then calls RunLocked. RunLocked loads the newest valid checksum list,
 * scans both sides, plans, checks free space and, unless this is a dry run, applies the plan and
 * writes a new checksum list. The private helpers depend on the fields that Run and RunLocked set
 * (r, L, versionsRun, state and the byte counters), so they only work inside a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorsaNia
{
    /// <summary>
    /// Die eigentliche Sicherung: die drei Regeln wörtlich aus dem Lastenheft umsetzen.
    ///   Regel 1: geändert → aktuell aktualisieren, alte Fassung → versionen\lauf (Pfad unangetastet)
    ///   Regel 2: neu → aktuell kopieren, gleiche Pfad-Ebene
    ///   Regel 3: in Quelle gelöscht → "gelöscht" ist auch eine Änderung:
    ///            versionen\lauf\... in Originalpfad ablegen, in aktuell nichts lassen.
    /// Schutzprinzip: keine Datei aus dem Backup-Konto wird je gelöscht.
    /// </summary>
    public sealed class BackupEngine
    {
        /// <summary>
        /// Options read throughout the run. The delegates Now, FreeSpace and Hook, when set,
        /// replace the clock, the free-space probe and a per-step callback.
        /// </summary>
        private readonly BackupOptions o;
        /// <summary>
        /// Supplies progress output and the Cancel flag, which is polled between steps and inside
        /// the hashing and copy loops. A null reporter is replaced by a fresh Reporter in the
        /// constructor.
        /// </summary>
        private readonly Reporter rep;
        /// <summary>
        /// Every line passed to Log, kept in memory so WriteLog can save the whole run as one file
        /// at the end.
        /// </summary>
        private readonly List<string> logLines = new List<string>();

        /// <summary>
        /// Result of the current run. Run creates it first, so Abort and the helpers must not be
        /// used before that.
        /// </summary>
        private RunResult r;
        private Layout L;
        /// <summary>
        /// versions\&lt;RunName&gt; for this run. RunLocked sets it before any MoveToVersions call
        /// can happen.
        /// </summary>
        private string versionsRun;
        /// <summary>
        /// Working copy of the checksum entries, keyed "label\rel" case-insensitively. It starts
        /// from the latest valid manifest, is edited as files are copied, moved or hashed, and is
        /// written out as the new manifest.
        /// </summary>
        private Dictionary<string, ManifestEntry> state;
        /// <summary>
        /// totalBytes is the sum of the planned copy sizes. doneBytes grows in CopyToTemp and is
        /// reset in CopyOne when a copy fails, so the progress percentage only counts bytes that
        /// were kept.
        /// </summary>
        private long doneBytes, totalBytes;
        /// <summary>
        /// Number of failed copies in a row. It is reset after a successful copy or a source-side
        /// skip, and at 10 CopyOne stops the run.
        /// </summary>
        private int consecutiveDstFail;

        public BackupEngine(BackupOptions options, Reporter reporter)
        {
            o = options;
            rep = reporter ?? new Reporter();
        }

        /// <summary>
        /// Each message goes both to the buffer for the log file and straight to the reporter.
        /// </summary>
        private void Log(string s)
        {
            logLines.Add(s);
            rep.Line(s);
        }

        /// <summary>
        /// Marks the result as aborted and returns it, so callers can write "return Abort(...)".
        /// Every call in this class passes nothingChanged = true; it is used only before the apply
        /// phase, which handles its own stops.
        /// </summary>
        private RunResult Abort(string reason, bool nothingChanged)
        {
            r.Aborted = true;
            r.AbortReason = reason;
            if (nothingChanged) r.NothingChanged = true;
            Log("ABGEBROCHEN: " + reason);
            return r;
        }

        public RunResult Run()
        {
            r = new RunResult { DryRun = o.DryRun };
            // The local start time becomes the run name. The invariant format yyyyMMdd_HHmmss
            // gives digits only, sorts by time and names the versions folder, the log file and the
            // manifest.
            var now = (o.Now ?? (() => DateTime.Now))();
            r.RunName = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            Log("Sicherung " + r.RunName + (o.DryRun ? " (Probelauf)" : "") + " - " + AppInfo.Name + " " + AppInfo.Version);

            // These checks run before any path is touched, so an abort here leaves the target
            // unchanged.
            if (o.Sources == null || o.Sources.Count == 0) return Abort("Es ist kein Quellordner ausgewählt.", true);
            if (string.IsNullOrWhiteSpace(o.Target)) return Abort("Es ist kein Ziel ausgewählt.", true);

            List<string> sources;
            string targetDir;
            try
            {
                // Sources are normalized and de-duplicated case-insensitively, keeping the first
                // occurrence in order. A normalization exception for any path aborts the whole
                // run.
                sources = new List<string>();
                foreach (var s in o.Sources)
                {
                    var n = PathUtil.Normalize(s);
                    if (!sources.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))) sources.Add(n);
                }
                targetDir = PathUtil.Normalize(o.Target);
            }
            catch (Exception ex)
            {
                return Abort("Ungültiger Pfad: " + ex.Message, true);
            }

            foreach (var s in sources)
            {
                bool ok;
                // An exception while probing counts the same as "does not exist".
                try { ok = Fs.DirExists(s); } catch { ok = false; }
                if (!ok) return Abort("Der Quellordner ist nicht erreichbar oder existiert nicht: " + s, true);
            }
            bool tok;
            try { tok = Fs.DirExists(targetDir); } catch { tok = false; }
            if (!tok) return Abort("Das Ziel ist nicht erreichbar (Stick nicht eingesteckt oder Netzlaufwerk getrennt?): " + targetDir, true);

            // Layout derives from targetDir the subfolders and files used below: Root, Current,
            // Versions, Manifests, Logs and the lock, id, readme and map files.
            L = new Layout(targetDir);

            // Sicherheitsregeln gegen die Katastrophe, die man selbst bauen würde, und gegen Zweideutigkeit:
            foreach (var s in sources)
            {
                // IsSameOrInside(a, b) is read here as "a equals b or lies inside b". This first
                // test refuses a target inside a source, and the next refuses a source inside the
                // backup root.
                if (PathUtil.IsSameOrInside(targetDir, s))
                    return Abort("Das Ziel darf nicht innerhalb eines Quellordners liegen (sonst würde die Sicherung sich selbst sichern): Quelle " + s + ", Ziel " + targetDir, true);
                if (PathUtil.IsSameOrInside(s, L.Root))
                    return Abort("Ein Quellordner liegt im Sicherungsordner des Ziels: " + s, true);
            }
            // Every ordered pair is tested, so nesting in either direction is caught. Exact
            // duplicates were already removed above, so only real overlaps trigger this.
            for (int i = 0; i < sources.Count; i++)
                for (int j = 0; j < sources.Count; j++)
                    if (i != j && PathUtil.IsSameOrInside(sources[i], sources[j]))
                        return Abort("Quellordner überschneiden sich: " + sources[i] + " liegt in " + sources[j] + ". Bitte nur einen von beiden wählen.", true);

            // A null id means the target has no id file yet. If the caller expects a specific id
            // and this target has a different one or none, the run stops with NeedsConfirmation. A
            // retry with AllowNewTarget skips this check; an empty ExpectedTargetId accepts any
            // target.
            string id = L.ReadId();
            r.TargetId = id ?? "";
            if (!string.IsNullOrEmpty(o.ExpectedTargetId) && !string.Equals(id, o.ExpectedTargetId, StringComparison.Ordinal) && !o.AllowNewTarget)
            {
                r.NeedsConfirmation = true;
                return Abort("Dieses Ziel scheint nicht das bisherige Sicherungsziel zu sein (anderer Stick oder Ordner?). Es wurden keine Dateien kopiert. " +
                    "Wenn es ein neues Ziel sein soll, bestätigen Sie das ausdrücklich.", true);
            }

            // A dry run takes no lock and writes nothing to the target.
            FileStream lockStream = null;
            try
            {
                if (!o.DryRun)
                {
                    try
                    {
                        Directory.CreateDirectory(PathUtil.Lp(L.Root));
                        // FileShare.None makes a second run on the same target fail with
                        // IOException, which is reported as a backup already running.
                        // DeleteOnClose removes the lock file when it is disposed in the finally
                        // block.
                        lockStream = new FileStream(PathUtil.Lp(L.LockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                    }
                    catch (IOException)
                    {
                        return Abort("Es läuft bereits eine andere Sicherung auf dieses Ziel.", true);
                    }
                    catch (Exception ex)
                    {
                        return Abort("Im Ziel kann nicht geschrieben werden: " + ex.Message, true);
                    }

                    // The id is created only after the lock is held and only for a target that has
                    // none. It is stored as the line "DWBACKUP-ID <guid>", and a write failure
                    // aborts the run.
                    if (id == null)
                    {
                        id = Guid.NewGuid().ToString("D");
                        try { File.WriteAllText(PathUtil.Lp(L.IdFile), "DWBACKUP-ID " + id + "\r\n", Encoding.UTF8); r.TargetId = id; }
                        catch (Exception ex) { return Abort("Im Ziel kann nicht geschrieben werden: " + ex.Message, true); }
                    }
                    // The readme is written once, if it is missing. It is only informative, so
                    // failures are ignored.
                    try
                    {
                        if (!Fs.FileExists(L.ReadmeFile))
                            File.WriteAllText(PathUtil.Lp(L.ReadmeFile),
                                "Dieser Ordner wurde vom " + AppInfo.Name + " angelegt (" + AppInfo.Website + ").\r\n\r\n" +
                                "aktuell\\     Der jeweils letzte gesicherte Stand Ihrer Ordner (je Quellordner ein Unterordner).\r\n" +
                                "versionen\\   Frühere Fassungen geänderter Dateien und in der Quelle gelöschte Dateien, nach Datum und Uhrzeit der Sicherung sortiert.\r\n" +
                                "              Das Programm löscht hier nie etwas. Alte Versionen dürfen Sie selbst im Explorer löschen, wenn der Platz knapp wird.\r\n" +
                                "pruefliste\\  SHA-256-Prüflisten (Textdateien). Mit ihnen prüft das Programm, ob die Sicherung noch unversehrt ist.\r\n" +
                                "protokoll\\   Protokolle der Sicherungen und Prüfungen.\r\n" +
                                "quellen.txt   Zuordnung der Quellordner zu den Unterordnern in 'aktuell'.\r\n\r\n" +
                                "Einzelne Dateien können Sie jederzeit im Explorer aus 'aktuell' oder 'versionen' zurückkopieren.\r\n" +
                                "Bitte nichts in 'aktuell' umbenennen oder verschieben, sonst meldet die Prüfung die Datei als fehlend.\r\n",
                                Encoding.UTF8);
                    }
                    catch { }
                }

                // RunLocked does all planning and copying while this method still holds the lock.
                return RunLocked(sources, now);
            }
            finally
            {
                // The lock is released before the log is written. A log file is written only when
                // the lock was actually taken, so runs that abort earlier leave no log in the
                // target.
                if (lockStream != null) { try { lockStream.Dispose(); } catch { } }
                if (!o.DryRun && lockStream != null)
                    WriteLog();
            }
        }

        /// <summary>
        /// Writes the buffered lines under the log folder. UniquePath avoids overwriting an
        /// existing log with the same run name. Any failure is swallowed, and LogPath is set only
        /// on success.
        /// </summary>
        private void WriteLog()
        {
            try
            {
                var p = PathUtil.Combine(L.Logs, "sicherung_" + r.RunName + ".txt");
                p = Fs.UniquePath(p);
                Fs.EnsureParent(p);
                File.WriteAllText(PathUtil.Lp(p), string.Join("\r\n", logLines) + "\r\n", Encoding.UTF8);
                r.LogPath = p;
            }
            catch { }
        }

        // Segmentnamen bestimmen (stabil über Läufe). Die Zuordnung steht in quellen.txt;
        // sie wird bei jedem Lauf geprüft und nachgetragen, für jetzt nicht mehr aufgeführte Quellen bleibt sie stehen.
        private Dictionary<string, string> AssignLabels(List<string> sources)
        {
            // The map file holds lines "label<TAB>canonical source path". When a source appears
            // twice, the first line wins, and an unreadable file is treated as empty. Labels stay
            // stable across runs because known sources keep their recorded label.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // Canon(Quelle) → Segmentname
            try
            {
                if (Fs.FileExists(L.SourceMapFile))
                    foreach (var line in File.ReadAllLines(PathUtil.Lp(L.SourceMapFile), Encoding.UTF8))
                    {
                        var pp = line.Split(new[] { '\t' }, 2);
                        if (pp.Length == 2 && pp[0].Length > 0 && pp[1].Length > 0 && !map.ContainsKey(pp[1]))
                            map[pp[1]] = pp[0];
                    }
            }
            catch { }

            // used also holds labels of sources that are no longer selected, so a new source can
            // never take over an old source's folder.
            var used = new HashSet<string>(map.Values, StringComparer.OrdinalIgnoreCase);
            bool dirty = false;
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sources)
            {
                string key = PathUtil.Canon(s), label;
                if (!map.TryGetValue(key, out label))
                {
                    string b = PathUtil.LabelFromPath(s);
                    label = b;
                    int n = 2;
                    while (used.Contains(label) || Fs.DirExists(PathUtil.Combine(L.Current, label))) label = b + "_" + (n++).ToString(CultureInfo.InvariantCulture);
                    map[key] = label; used.Add(label); dirty = true;
                }
                // The result is keyed by the normalized source path, as RunLocked expects.
                labels[s] = label;
            }
            // The file is rewritten only when a label was added, and never in a dry run. Writing
            // to a ".neu" temp file and then using File.Replace or File.Move keeps the old map
            // intact if the write fails. All entries are written, including those of deselected
            // sources.
            if (dirty && !o.DryRun)
            {
                try
                {
                    var sb = new StringBuilder();
                    foreach (var kv in map) sb.Append(kv.Value + "\t" + kv.Key + "\r\n");
                    var tmp = L.SourceMapFile + ".neu";
                    File.WriteAllText(PathUtil.Lp(tmp), sb.ToString(), new UTF8Encoding(false));
                    if (Fs.FileExists(L.SourceMapFile)) File.Replace(PathUtil.Lp(tmp), PathUtil.Lp(L.SourceMapFile), null);
                    else File.Move(PathUtil.Lp(tmp), PathUtil.Lp(L.SourceMapFile));
                }
                catch (Exception ex) { r.Warnings.Add("quellen.txt konnte nicht geschrieben werden: " + ex.Message); }
            }
            return labels;
        }

        private RunResult RunLocked(List<string> sources, DateTime now)
        {
            // Two runs in the same second would share a versions folder, so an existing folder
            // gets "b" appended to the run name once. The check is skipped in a dry run.
            versionsRun = PathUtil.Combine(L.Versions, r.RunName);
            if (!o.DryRun && Fs.DirExists(versionsRun))
            {
                r.RunName += "b";
                versionsRun = PathUtil.Combine(L.Versions, r.RunName);
            }

            var labels = AssignLabels(sources);

            // ---------- 1) Prüfliste: aktuellsten gültigen Stand holen ----------
            int invalid;
            // LoadLatest returns the newest manifest that parses as valid and reports how many
            // manifest files it skipped as damaged.
            var man = Manifest.LoadLatest(L, out invalid);
            if (invalid > 0)
            {
                var w = invalid + " beschädigte Prüfliste(n) übergangen; die neueste gültige wird verwendet.";
                r.Warnings.Add(w); Log("Hinweis: " + w);
            }
            // Manifest files exist but none is valid. state then starts empty, and step 5d
            // recomputes hashes from the files in the target.
            if (man == null && Manifest.ListFiles(L).Count > 0)
            {
                var w = "Es gibt keine gültige Prüfliste; Prüfsummen werden aus den Dateien im Ziel neu berechnet.";
                r.Warnings.Add(w); Log("Hinweis: " + w);
            }
            state = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
            if (man != null)
                foreach (var kv in man.Entries) state[kv.Key] = kv.Value;
            // Without a valid manifest a new one is written even if no file changes.
            bool manifestDirty = man == null;

            // ---------- 2) Quelle einlesen ----------
            rep.Progress(0, "Quelle wird eingelesen ...");
            var plans = new List<LabelPlan>();
            foreach (var s in sources)
            {
                // A cancel during scanning happens before anything is written, so it uses the same
                // "nothing changed" abort.
                if (rep.Cancel) return Abort("Vom Benutzer abgebrochen (vor dem Kopieren, nichts verändert).", true);
                var lp = new LabelPlan { Label = labels[s], Source = s };
                // WalkSource throws only when the source root itself cannot be listed; unreadable
                // subfolders are recorded instead. Any error from WalkTarget aborts, because a
                // partial view of the target would make files look new or deleted.
                try { WalkSource(lp); }
                catch (Exception ex) { return Abort("Der Quellordner kann nicht gelesen werden: " + s + " (" + ex.Message + ")", true); }
                try { WalkTarget(lp); }
                catch (Exception ex) { return Abort("Das Ziel kann nicht gelesen werden: " + ex.Message, true); }
                plans.Add(lp);
                Log(string.Format(CultureInfo.CurrentCulture, "Quelle '{0}': {1} Dateien, {2} Ordner{3}",
                    s, lp.Files.Count, lp.Dirs.Count,
                    lp.Unreadable.Count > 0 ? ", " + lp.Unreadable.Count + " Ordner nicht lesbar" : ""));
            }

            // ---------- 3) Vergleich ----------
            var toCopy = new List<KeyValuePair<LabelPlan, SrcFile>>();
            var toVer = new List<KeyValuePair<LabelPlan, SrcFile>>();
            var rootMove = new List<KeyValuePair<LabelPlan, string>>();
            var stale = new List<KeyValuePair<LabelPlan, string>>();

            foreach (var lp in plans)
            {
                bool drain = false;
                // Classification per source file. A file missing in the target is new. Equal size
                // and mtimes within the tolerance mean it is presumed unchanged. Anything else is
                // an update. Example: with a tolerance of 2 s (20,000,000 ticks), a target copy 1
                // s older and of the same size counts as unchanged.
                foreach (var f in lp.Files)
                {
                    FsEntry te;
                    if (!lp.TargetFiles.TryGetValue(f.Rel, out te))
                    {
                        toCopy.Add(new KeyValuePair<LabelPlan, SrcFile>(lp, f));
                        lp.NewCount++;
                        continue;
                    }
                    if (te.Size == f.Size && Math.Abs((te.MtimeUtc - f.MtimeUtc).Ticks) <= o.MtimeToleranceTicks)
                    {
                        toVer.Add(new KeyValuePair<LabelPlan, SrcFile>(lp, f)); // angeglichen
                        continue;
                    }
                    toCopy.Add(new KeyValuePair<LabelPlan, SrcFile>(lp, f));
                    lp.UpdCount++;
                }
                // Plausibilität: Quelle leer (ohne unlesbare Ordner), aber Ziel voll → Änderung der Quelle, nicht der Daten.
                if (lp.Files.Count == 0 && lp.Unreadable.Count == 0 && lp.TargetFiles.Count > 0)
                {
                    drain = true;
                    var w = "Quelle '" + lp.Source + "' ist leer, im Ziel liegen aber " + lp.TargetFiles.Count + " Dateien. Löschungen werden nicht übernommen (Schutz vor getrennten oder leeren Quellen).";
                    r.Warnings.Add(w); Log("Hinweis: " + w);
                }
                // Target files absent from the source are split. Leftover temp files of this
                // program go to stale. The rest go to rootMove (rule 3), unless drain is set or
                // the path lies under an unreadable source folder, whose contents are unknown.
                foreach (var kv in lp.TargetFiles)
                {
                    string rel = kv.Key;
                    if (lp.SourceRelSet.Contains(rel)) continue;
                    // The cheap substring test runs first; IsTempName then checks the exact suffix
                    // shape.
                    if (kv.Value.Name.IndexOf(".~dwtmp-", StringComparison.Ordinal) >= 0 && IsTempName(kv.Value.Name))
                        stale.Add(new KeyValuePair<LabelPlan, string>(lp, rel));
                    else if (!drain && !lp.UnderUnreadable(rel))
                        rootMove.Add(new KeyValuePair<LabelPlan, string>(lp, rel));
                }
                // Drops manifest entries for files that exist neither in the target nor in the
                // source, and are not hidden by an unreadable folder. This keeps the new manifest
                // from listing files that can never be verified.
                if (!drain)
                {
                    // Manifest-Einträge bereinigen, deren Ziel und Quelle beide nicht mehr da sind (ohne Versionsordner-Datei).
                    string pre = lp.Label + "\\";
                    // ToList takes a snapshot of the keys, so entries can be removed from state
                    // inside the loop.
                    foreach (var k in state.Keys.Where(k2 => k2.StartsWith(pre, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        string rel = k.Substring(pre.Length);
                        if (!lp.TargetFiles.ContainsKey(rel) && !lp.SourceRelSet.Contains(rel) && !lp.UnderUnreadable(rel))
                        {
                            state.Remove(k); manifestDirty = true;
                        }
                    }
                }
            }

            // Prüfsummenvergleich (optional): abweichende Inhalte trotz gleicher Größe und Zeit neu kopieren.
            if (o.HashCompare && toVer.Count > 0)
            {
                // With HashCompare, each presumed-unchanged file is hashed on both sides. A
                // mismatch moves it to toCopy as an update. A hashing error keeps it as unchanged
                // and only warns. A cancel still aborts before anything has been written.
                var stillSame = new List<KeyValuePair<LabelPlan, SrcFile>>();
                int n = 0;
                foreach (var ent in toVer)
                {
                    n++;
                    if (rep.Cancel) return Abort("Vom Benutzer abgebrochen (vor dem Kopieren, nichts verändert).", true);
                    rep.Progress(0, string.Format(CultureInfo.CurrentCulture, "Vergleiche Prüfsummen: {0} von {1}", n, toVer.Count));
                    try
                    {
                        // The last argument lets hashing stop on Cancel; that stop arrives as the
                        // OperationCanceledException caught below.
                        string hs = PathUtil.HashFile(ent.Value.Full, null, () => rep.Cancel);
                        string ha = PathUtil.HashFile(PathUtil.Combine(PathUtil.Combine(L.Current, ent.Key.Label), ent.Value.Rel), null, () => rep.Cancel);
                        if (!string.Equals(hs, ha, StringComparison.OrdinalIgnoreCase)) { toCopy.Add(ent); ent.Key.UpdCount++; Log("Inhalt weicht ab (gleiche Größe und Zeit): " + ent.Key.Label + "\\" + ent.Value.Rel); }
                        else stillSame.Add(ent);
                    }
                    catch (OperationCanceledException) { return Abort("Vom Benutzer abgebrochen (vor dem Kopieren, nichts verändert).", true); }
                    catch (Exception ex)
                    {
                        stillSame.Add(ent);
                        var w = "Prüfsummen-Vergleich nicht möglich für " + ent.Key.Label + "\\" + ent.Value.Rel + ": " + Reason(ex);
                        r.Warnings.Add(w); Log("Hinweis: " + w);
                    }
                }
                toVer = stillSame;
            }

            // Only bytes of planned copies are counted. This total drives both the progress
            // percentage and the space check.
            long bytes = 0;
            foreach (var c in toCopy) bytes += c.Value.Size;
            r.BytesPlanned = bytes;
            totalBytes = bytes;
            // The preview lists at most 500 copies and 500 moves, so very large plans stay short.
            foreach (var c in toCopy.Take(500))
                r.Plan.Add((c.Key.TargetFiles.ContainsKey(c.Value.Rel) ? "aktualisieren: " : "neu: ") + c.Key.Label + "\\" + c.Value.Rel + " (" + Fmt.Bytes(c.Value.Size) + ")");
            foreach (var mv in rootMove.Take(500))
                r.Plan.Add("in Versionsordner verschieben (in Quelle gelöscht): " + mv.Key.Label + "\\" + mv.Value);
            Log(string.Format(CultureInfo.CurrentCulture, "Plan: {0} zu kopieren ({1}), {2} unverändert, {3} in Versionsordner zu verschieben",
                toCopy.Count, Fmt.Bytes(bytes), toVer.Count, rootMove.Count));

            // ---------- 4) freier Platz ----------
            long free = (o.FreeSpace ?? PathUtil.FreeSpace)(L.Target);
            // Example: 1,000 MB planned with Margin 1.1 and a 100 MB reserve needs 1,200 MB. When
            // nothing is to be copied the requirement is 0, so a full target does not block moves
            // or hashing.
            long required = bytes == 0 ? 0 : (long)(bytes * o.Margin) + o.ReserveBytes;
            r.RequiredBytes = required;
            r.FreeBytes = free;
            // The run aborts only when free space is known and too small; an unknown value only
            // produces the warning below.
            if (required > 0 && free >= 0 && free < required)
            {
                r.InsufficientSpace = true;
                return Abort(string.Format(CultureInfo.CurrentCulture,
                    "Zu wenig freier Platz im Ziel: benötigt werden etwa {0} (inklusive Reserve), frei sind {1}. Es wurden keine Dateien kopiert. " +
                    "Schaffen Sie Platz im Ziel (zum Beispiel alte Ordner unter 'versionen' selbst löschen) oder wählen Sie ein größeres Ziel.",
                    Fmt.Bytes(required), Fmt.Bytes(free)), true);
            }
            if (required > 0 && free < 0)
            {
                var w = "Der freie Platz im Ziel konnte nicht ermittelt werden; die Sicherung versucht es trotzdem.";
                r.Warnings.Add(w); Log("Hinweis: " + w);
            }

            // These counts describe the plan for the dry-run result. They are reset before
            // applying, so the final numbers count only actions that succeeded.
            r.Copied = toCopy.Count(c => !c.Key.TargetFiles.ContainsKey(c.Value.Rel));
            r.Updated = toCopy.Count - r.Copied;
            r.Unchanged = toVer.Count;
            r.MovedToVersions = rootMove.Count;

            foreach (var lp in plans) foreach (var sk in lp.Skipped) r.Skipped.Add(sk);

            // A dry run returns here, having created no folders, moved nothing and written no
            // manifest.
            if (o.DryRun)
            {
                foreach (var sk in r.Skipped) Log("Würde übersprungen: " + sk);
                Log(r.Summary());
                return r;
            }

            r.Copied = 0; r.Updated = 0; r.Unchanged = 0; r.MovedToVersions = 0;

            // ---------- 5) umsetzen ----------
            bool cancelled = false;
            // Order of steps: folders first, so later moves and copies have parents. Then stale
            // temp files, deletions, presumed-unchanged files, and copies last. Cancel and StopEx
            // end this block, but the manifest is still written afterwards.
            try
            {
                // 5a) Ordner anlegen (gleiche Ebene wie unter Quelle)
                foreach (var lp in plans)
                    foreach (var d in lp.Dirs)
                    {
                        if (rep.Cancel) throw new OperationCanceledException();
                        // EnsureDir may also move a file that stands where a folder must now go,
                        // which is how a file that turned into a folder is versioned.
                        try { if (EnsureDir(lp.Label, d)) r.DirsCreated++; }
                        catch (Exception ex)
                        {
                            // FatalDst means the target as a whole is unusable, so the run stops
                            // instead of failing folder by folder.
                            if (FatalDst(ex)) throw new StopEx("Das Ziel ist nicht mehr erreichbar oder voll: " + ex.Message);
                            r.Failed.Add(lp.Label + "\\" + d + ": Ordner konnte nicht angelegt werden (" + ex.Message + ")");
                        }
                    }

                // 5b) offensichtlich stehen gebliebene Hilfsdateien aus abgebrochenen Läufen → versionen unter _unvollstaendig
                foreach (var st in stale)
                {
                    // Stale temp files go to versions\<run>\_unvollstaendig\<label>\<rel>. A
                    // failure here is only a warning and never stops the run.
                    try { MoveToVersions(st.Key.Label, st.Value, "_unvollstaendig"); r.StaleTempMoved++; manifestDirty = true; }
                    catch (Exception ex) { r.Warnings.Add("Unfertige Hilfsdatei nicht verschoben: " + st.Value + " (" + ex.Message + ")"); }
                }

                // 5c) Regel 3: in der Quelle gelöschte Dateien in den Versionsordner verschieben
                foreach (var mv in rootMove)
                {
                    if (rep.Cancel) throw new OperationCanceledException();
                    // Datei in der Quelle zum Ordner geworden: 5a hat sie schon verschoben, der Ordner bleibt
                    if (Directory.Exists(PathUtil.Lp(PathUtil.Combine(PathUtil.Combine(L.Current, mv.Key.Label), mv.Value)))) continue;
                    try
                    {
                        MoveToVersions(mv.Key.Label, mv.Value, ""); // unter versionen\lauf\<Segment>\
                        // The file no longer lives in the current tree, so it must not stay in the
                        // manifest.
                        state.Remove(mv.Key.Label + "\\" + mv.Value);
                        r.MovedToVersions++; manifestDirty = true;
                        Log("Gelöscht in Quelle, in Versionsordner verschoben: " + mv.Key.Label + "\\" + mv.Value);
                    }
                    catch (Exception ex)
                    {
                        if (FatalDst(ex)) throw new StopEx("Das Ziel ist nicht mehr erreichbar oder voll: " + ex.Message);
                        r.Failed.Add(mv.Key.Label + "\\" + mv.Value + ": konnte nicht in den Versionsordner verschoben werden (" + ex.Message + ")");
                    }
                }

                // 5d) angeglichene Dateien: Manifest fehlt/abweichend → Prüfsumme nachtragen
                int idx = 0;
                // For each presumed-unchanged file, a manifest entry matching the target's size
                // and mtime is trusted without reading the file. Otherwise the target is hashed
                // and compared with a source hash when one can be read. A mismatch recopies the
                // file; a match records the target hash.
                foreach (var ent in toVer)
                {
                    if (rep.Cancel) throw new OperationCanceledException();
                    idx++;
                    string rel = ent.Key.Label + "\\" + ent.Value.Rel;
                    var te = ent.Key.TargetFiles[ent.Value.Rel];
                    ManifestEntry me;
                    // The stored mtime is compared with the target's mtime, not the source's.
                    if (state.TryGetValue(rel, out me) && me.Size == te.Size && Math.Abs(me.MtimeTicks - te.MtimeUtc.Ticks) <= o.MtimeToleranceTicks)
                    { r.Unchanged++; continue; }
                    try
                    {
                        string tHash = PathUtil.HashFile(PathUtil.Combine(PathUtil.Combine(L.Current, ent.Key.Label), ent.Value.Rel), null, () => rep.Cancel);
                        string sHash = null;
                        // If the source cannot be hashed (for example, it is locked), sHash stays
                        // null and the target hash is accepted. Only a cancel is passed on.
                        try { sHash = PathUtil.HashFile(ent.Value.Full, null, () => rep.Cancel); } catch (OperationCanceledException) { throw; } catch { sHash = null; }
                        if (sHash != null && !string.Equals(sHash, tHash, StringComparison.OrdinalIgnoreCase))
                        {
                            Log("Datei im Ziel stimmt nicht mit der Quelle überein (unvollständiger früherer Lauf?), wird neu kopiert: " + rel);
                            // The recopy reports progress against this loop's position and count.
                            CopyOne(ent.Key, ent.Value, idx, toVer.Count, ref manifestDirty);
                            continue;
                        }
                        // Size comes from the target file and the mtime from the source, matching
                        // what CopyOne records after a copy.
                        state[rel] = new ManifestEntry { Hash = tHash, Size = te.Size, MtimeTicks = ent.Value.MtimeUtc.Ticks, Path = rel };
                        manifestDirty = true; r.Hashed++; r.Unchanged++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (StopEx) { throw; }
                    catch (Exception ex)
                    {
                        r.Warnings.Add("Prüfsumme für " + rel + " konnte nicht berechnet werden: " + ex.Message);
                        // Without a verified hash the entry is dropped, so a later run recomputes
                        // it. The file still counts as unchanged.
                        state.Remove(rel); r.Unchanged++;
                    }
                }

                // 5e) zu kopierende Dateien
                int total = toCopy.Count, i2 = 0;
                foreach (var ent in toCopy)
                {
                    if (rep.Cancel) throw new OperationCanceledException();
                    i2++;
                    CopyOne(ent.Key, ent.Value, i2, total, ref manifestDirty);
                }
            }
            catch (OperationCanceledException)
            {
                // Files copied before the cancel are already complete. Execution continues below
                // so their manifest entries are still saved.
                cancelled = true;
                r.Aborted = true;
                r.AbortReason = "Vom Benutzer abgebrochen. Bereits kopierte Dateien sind gültig; der nächste Lauf macht weiter.";
                Log("ABGEBROCHEN: " + r.AbortReason);
            }
            catch (StopEx ex)
            {
                cancelled = true;
                r.Aborted = true;
                r.AbortReason = ex.Message;
                Log("ABGEBROCHEN: " + r.AbortReason);
            }

            foreach (var sk in r.Skipped) Log("Übersprungen: " + sk);
            foreach (var f in r.Failed) Log("Fehlgeschlagen: " + f);

            // 6) Prüfliste schreiben (auch im Abbruchfall: die bereits kopierten Dateien sind gültig, der nächste Lauf macht nahtlos weiter)
            if (manifestDirty || r.Copied + r.Updated + r.MovedToVersions + r.Hashed > 0)
            {
                try
                {
                    // Status tells later runs and checks whether this manifest comes from a run
                    // that finished or one that was stopped.
                    var m = new Manifest { Run = r.RunName, CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Status = cancelled ? "aborted" : "complete" };
                    // Current sources come first. Sources from the previous manifest whose label
                    // is not used now are carried over, so their entries keep a recorded source.
                    foreach (var lp in plans) m.Sources.Add(new KeyValuePair<string, string>(lp.Label, lp.Source));
                    if (man != null)
                        foreach (var s in man.Sources)
                            if (!m.Sources.Any(x => string.Equals(x.Key, s.Key, StringComparison.OrdinalIgnoreCase)))
                                m.Sources.Add(s);
                    foreach (var kv in state) m.Entries[kv.Key] = kv.Value;
                    var mp = PathUtil.Combine(L.Manifests, "pruefliste_" + r.RunName + ".txt");
                    // If a manifest with this name already exists, a 6-character suffix from a new
                    // GUID keeps the old one untouched.
                    if (Fs.FileExists(mp)) mp = PathUtil.Combine(L.Manifests, "pruefliste_" + r.RunName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
                    m.Write(mp);
                    r.ManifestWritten = true; r.ManifestPath = mp; r.FilesInManifest = m.Entries.Count;
                    Log("Prüfliste geschrieben: " + mp + " (" + m.Entries.Count + " Dateien)");
                }
                catch (Exception ex)
                {
                    // A failed manifest write is recorded as a failure but does not undo the
                    // copies already made.
                    r.Failed.Add("Prüfliste konnte nicht geschrieben werden: " + ex.Message);
                    Log("FEHLER: Prüfliste konnte nicht geschrieben werden: " + ex.Message);
                }
            }
            else
            {
                // Nothing changed, so the count comes from the unchanged working state.
                r.FilesInManifest = state.Count;
                Log("Keine Änderungen seit der letzten Sicherung.");
            }

            // 100 % is reported only for a run that was not stopped.
            if (!cancelled) rep.Progress(100, "Fertig");
            Log(r.Summary());
            return r;
        }

        /// <summary>
        /// Accepts names whose last ".~dwtmp-" marker is not at the start and is followed by
        /// exactly 8 hex digits, as produced in CopyOne. Example: "brief.docx.~dwtmp-1a2b3c4d"
        /// matches; ".~dwtmp-1a2b3c4d" (marker at index 0) and "a.~dwtmp-1a2b" (4 digits) do not.
        /// </summary>
        private static bool IsTempName(string name)
        {
            int i = name.LastIndexOf(".~dwtmp-", StringComparison.Ordinal);
            return i > 0 && name.Length - i - ".~dwtmp-".Length == 8 && name.Substring(i + ".~dwtmp-".Length).All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, starting at rel "" for the source root. It
        /// fills Dirs (without the root), Files, SourceRelSet, Unreadable and Skipped for one
        /// source.
        /// </summary>
        private void WalkSource(LabelPlan lp)
        {
            var stack = new Stack<string>();
            stack.Push("");
            // top is true only while the root is listed, so only a root failure rethrows and
            // aborts this source.
            bool top = true;
            while (stack.Count > 0)
            {
                if (rep.Cancel) throw new OperationCanceledException();
                string rel = stack.Pop();
                string full = rel.Length == 0 ? lp.Source : PathUtil.Combine(lp.Source, rel);
                List<FsEntry> subs;
                try
                {
                    subs = Fs.ListDir(full);
                }
                catch (Exception ex)
                {
                    // Die Quelle selbst nicht lesbar → das ganze Label fliegt raus (kein Ziel-Schweigen draus machen). Sonst: Teilbaum markieren.
                    if (top) throw;
                    // Marking the subtree unreadable stops its existing backups from being treated
                    // as deleted in the source.
                    lp.Unreadable.Add(rel);
                    lp.Skipped.Add(lp.Label + "\\" + rel + " (Ordner): nicht lesbar - " + Reason(ex));
                    continue;
                }
                top = false;
                if (rel.Length > 0) lp.Dirs.Add(rel);
                foreach (var e in subs)
                {
                    string childRel = rel.Length == 0 ? e.Name : rel + "\\" + e.Name;
                    if (e.IsDir)
                    {
                        if ((e.Attr & FileAttributes.ReparsePoint) != 0)
                        {
                            // Verknüpfung/Junction: nicht folgen (sonst Endlos-Schleifen möglich).
                            lp.Skipped.Add(lp.Label + "\\" + childRel + " (Ordner): Verknüpfung/Junction wird nicht verfolgt");
                            // Recorded as unreadable so that target files under the link are left
                            // in place rather than moved to versions.
                            lp.Unreadable.Add(childRel);
                            continue;
                        }
                        // Windows-Systemordner im Root nicht mitsichern (lange Zeiten ohne Gewinn, Zugriff verweigert).
                        if (rel.Length == 0 && (string.Equals(e.Name, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "System Volume Information", StringComparison.OrdinalIgnoreCase)))
                            continue;
                        stack.Push(childRel); continue;
                    }
                    // Added before the cloud and size checks. Skipped files still count as present
                    // in the source, so their existing backups are not moved to versions.
                    lp.SourceRelSet.Add(childRel);
                    if (Fs.IsOfflineOrCloud(e.Attr))
                    {
                        lp.Skipped.Add(lp.Label + "\\" + childRel + ": liegt nur in der Cloud (nicht heruntergeladen)");
                        continue; // aber: schon im Backup vorhanden → bleibt, wird als „in Quelle nicht mehr da" nicht angetastet
                    }
                    // The listing reports a negative size when it could not read it; such files
                    // are skipped.
                    if (e.Size < 0) { lp.Skipped.Add(lp.Label + "\\" + childRel + ": Größe nicht lesbar"); continue; }
                    lp.Files.Add(new SrcFile { Label = lp.Label, Rel = childRel, Full = PathUtil.Combine(lp.Source, childRel), Size = e.Size, MtimeUtc = e.MtimeUtc, Attr = e.Attr });
                }
            }
        }

        /// <summary>
        /// Collects every file under current\&lt;label&gt;, keyed by path relative to that folder.
        /// Folders are not recorded. A missing label folder leaves the map empty, which makes all
        /// source files new. Listing errors propagate and abort the run.
        /// </summary>
        private void WalkTarget(LabelPlan lp)
        {
            string root = PathUtil.Combine(L.Current, lp.Label);
            if (!Fs.DirExists(root)) return;
            var stack = new Stack<string>();
            stack.Push("");
            while (stack.Count > 0)
            {
                string rel = stack.Pop();
                foreach (var e in Fs.ListDir(rel.Length == 0 ? root : PathUtil.Combine(root, rel)))
                {
                    string childRel = rel.Length == 0 ? e.Name : rel + "\\" + e.Name;
                    if (e.IsDir) stack.Push(childRel);
                    else lp.TargetFiles[childRel] = e;
                }
            }
        }

        /// <summary>
        /// Turns an exception into a short reason for the skipped and failed lists. Access denied
        /// and the codes 32 and 33 from Fs.Win32 get fixed texts (the latter reported as locked by
        /// another program), and missing files or folders read "no longer present". Anything else
        /// uses the exception's message.
        /// </summary>
        private static string Reason(Exception ex)
        {
            if (ex is UnauthorizedAccessException) return "Zugriff verweigert";
            int w = Fs.Win32(ex);
            if (w == 32 || w == 33) return "gesperrt (von einem anderen Programm geöffnet)";
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return "nicht mehr vorhanden";
            return ex.Message;
        }

        // FEHLKOPIE VERMEIDEN. Lässt sich der Zielplatz als Ganzes/der Mount nicht mehr nutzen?
        private bool FatalDst(Exception ex)
        {
            int w = Fs.Win32(ex);
            if (w == 112 || w == 39) return true; // voll
            if (w == 21 || w == 55 || w == 64 || w == 53 || w == 59 || w == 121 || w == 1167 || w == 19 || w == 23 || w == 483 || w == 1117) return true; // nicht verfügbar/abgetrennt/gesperrt
            try { if (!Fs.DirExists(L.Root)) return true; } catch { return true; }
            return false;
        }

        // legt Ordnerkette unter aktuell\label an, vorhandene Dateien auf dem Weg kommen nach → versionen (eine Regel, kein Sonderfall)
        private bool EnsureDir(string label, string relDir)
        {
            // Creates current\<label> and then each segment of relDir. Returns true if it created
            // any folder. Example: relDir "a\b" with a file at current\<label>\a moves that file
            // to versions\<run>\<label>\a, drops its state entry, and then creates a and a\b.
            string cur = PathUtil.Combine(L.Current, label);
            bool created = false;
            if (!Fs.DirExists(cur)) { Directory.CreateDirectory(PathUtil.Lp(cur)); created = true; }
            if (relDir.Length == 0) return created;
            string soFar = "";
            foreach (var seg in relDir.Split('\\'))
            {
                soFar = soFar.Length == 0 ? seg : soFar + "\\" + seg;
                cur = PathUtil.Combine(cur, seg);
                if (Fs.FileExists(cur))
                {
                    MoveToVersions(label, soFar, "");
                    state.Remove(label + "\\" + soFar); r.MovedToVersions++; Log("Datei wurde in der Quelle zum Ordner, alte Datei in Versionsordner verschoben: " + label + "\\" + soFar);
                }
                if (!Fs.DirExists(cur)) { Directory.CreateDirectory(PathUtil.Lp(cur)); created = true; }
            }
            return created;
        }

        // Eine aktuelle Datei(oder ein Ordner) in den Versionsordner des Laufs verschieben (gleicher Pfad darunter) / in den Unterordner sub.
        private void MoveToVersions(string label, string rel, string sub)
        {
            // Example: label "Docs", rel "x\y.txt", sub "" gives versions\<run>\Docs\x\y.txt.
            // UniquePath avoids a collision when the same path is versioned twice in one run.
            string src = PathUtil.Combine(PathUtil.Combine(L.Current, label), rel);
            string dst = PathUtil.Combine(PathUtil.Combine(sub.Length > 0 ? PathUtil.Combine(versionsRun, sub) : versionsRun, label), rel);
            dst = Fs.UniquePath(dst);
            Fs.EnsureParent(dst);
            // The hook runs before the move; this is where a caller-supplied Hook can act before
            // each move.
            if (o.Hook != null) o.Hook("move", 0);
            if (Directory.Exists(PathUtil.Lp(src))) Directory.Move(PathUtil.Lp(src), PathUtil.Lp(dst));
            else File.Move(PathUtil.Lp(src), PathUtil.Lp(dst));
        }

        private void RemoveStateUnder(string label, string rel)
        {
            // The trailing backslash limits the match to entries inside the folder. Removing "a\b"
            // drops "Docs\a\b\x.txt" but not "Docs\a\bc.txt".
            string prefix = label + "\\" + rel + "\\";
            var drop = state.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var k in drop) state.Remove(k);
        }

        private void CopyOne(LabelPlan lp, SrcFile f, int idx, int count, ref bool manifestDirty)
        {
            // Per-file sequence: ensure the parent folders, copy to a temp file while hashing,
            // move any old file or folder to versions, rename the temp file into place, then
            // update state and counters. Errors are sorted into source skips, per-file failures
            // and run-stopping StopEx.
            string rel = lp.Label + "\\" + f.Rel;
            string dst = PathUtil.Combine(PathUtil.Combine(L.Current, lp.Label), f.Rel);
            // The 8 characters come from a GUID in "N" format, so they are hex digits. IsTempName
            // relies on this to recognise leftovers from interrupted runs.
            string tmp = dst + ".~dwtmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Whether this counts as an update is decided by the earlier target scan, not by the
            // disk at this moment.
            bool replacing = lp.TargetFiles.ContainsKey(f.Rel);
            long doneBefore = doneBytes;
            try
            {
                int sl = f.Rel.LastIndexOf('\\');
                EnsureDir(lp.Label, sl < 0 ? "" : f.Rel.Substring(0, sl));
                string hash;
                long written;
                try { hash = CopyToTemp(f, tmp, out written); }
                catch (SrcEx ex) { Fs.TryDelete(tmp); doneBytes = doneBefore; r.Skipped.Add(rel + ": " + Reason(ex.InnerException)); consecutiveDstFail = 0; return; }

                // alte Fassung zuerst verschieben, dann die neue einziehen (Rückfall: im Fehlerfall alte Version zurück)
                bool moved = false;
                try
                {
                    // The old version is moved away before the rename because moving a file onto
                    // an existing path raises an error.
                    if (Directory.Exists(PathUtil.Lp(dst)))
                    {
                        // Typwechsel: am Ziel ist ein Ordner, an der Quelle eine Datei → der Ordner wandert in den Versionsordner (nie löschen)
                        MoveToVersions(lp.Label, f.Rel, "");
                        RemoveStateUnder(lp.Label, f.Rel);
                        r.MovedToVersions++;
                        moved = false; // kein Rückfall auf den Ordner möglich
                    }
                    else if (File.Exists(PathUtil.Lp(dst)))
                    {
                        MoveToVersions(lp.Label, f.Rel, "");
                        moved = true;
                    }
                    if (o.Hook != null) o.Hook("rename", 0);
                    File.Move(PathUtil.Lp(tmp), PathUtil.Lp(dst));
                }
                catch (Exception ex)
                {
                    // If the old file had been moved and nothing is at dst now, the file at
                    // versions\<run>\<label>\<rel> is moved back, so the current tree keeps a
                    // usable copy.
                    bool back = false;
                    if (moved)
                    {
                        try
                        {
                            string ver = PathUtil.Combine(PathUtil.Combine(versionsRun, lp.Label), f.Rel);
                            if (!Fs.FileExists(dst) && Fs.FileExists(ver)) { File.Move(PathUtil.Lp(ver), PathUtil.Lp(dst)); back = true; }
                        }
                        catch { }
                    }
                    Fs.TryDelete(tmp);
                    if (moved && !back) r.Failed.Add(rel + ": die alte Fassung liegt jetzt im Versionsordner (" + r.RunName + "), die neue konnte nicht eingesetzt werden: " + ex.Message);
                    else r.Failed.Add(rel + ": konnte nicht gesichert werden (" + ex.Message + ")");
                    // The old copy is left only in versions, so its manifest entry no longer
                    // describes a file in the current tree.
                    if (moved && !back) { state.Remove(rel); manifestDirty = true; }
                    // The failure is recorded first, then a fatal target condition stops the run.
                    if (FatalDst(ex)) throw new StopEx("Das Ziel ist nicht mehr erreichbar oder voll: " + ex.Message);
                    return;
                }
                if (moved) r.MovedToVersions++;
                // The hash comes from the bytes read during the copy, the size from the bytes
                // written, and the mtime from the source. This lets the next run see the file as
                // unchanged.
                state[rel] = new ManifestEntry { Hash = hash, Size = written, MtimeTicks = f.MtimeUtc.Ticks, Path = rel };
                manifestDirty = true; consecutiveDstFail = 0;
                r.BytesCopied += written;
                if (replacing) r.Updated++; else r.Copied++;
                // offensichtliche Änderung während des Kopierens
                try
                {
                    // The source is checked again after copying. If it changed, this only warns:
                    // the copy is kept, and the new source state will differ from the manifest
                    // next time.
                    var fi = new FileInfo(PathUtil.Lp(f.Full));
                    if (fi.Length != f.Size || Math.Abs((fi.LastWriteTimeUtc - f.MtimeUtc).Ticks) > o.MtimeToleranceTicks)
                        r.Warnings.Add(rel + ": wurde während der Sicherung verändert; beim nächsten Lauf wird sie erneut gesichert.");
                }
                catch { }
            }
            catch (StopEx) { Fs.TryDelete(tmp); throw; }
            catch (OperationCanceledException) { Fs.TryDelete(tmp); doneBytes = doneBefore; throw; }
            catch (DstEx ex)
            {
                // The temp file is removed and progress rolled back. A fatal condition stops the
                // run with a user-facing message; otherwise the failure is recorded, and the 10th
                // failure in a row stops the run.
                Fs.TryDelete(tmp);
                doneBytes = doneBefore;
                if (FatalDst(ex.InnerException)) throw new StopEx(DstMessage(ex.InnerException));
                r.Failed.Add(rel + ": konnte im Ziel nicht gespeichert werden (" + ex.InnerException.Message + ")");
                if (++consecutiveDstFail >= 10) throw new StopEx("Zu viele Schreibfehler hintereinander im Ziel. Letzter Fehler: " + ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                // Catches errors outside the copy itself, such as from EnsureDir, and handles them
                // the same way as target write errors.
                Fs.TryDelete(tmp);
                doneBytes = doneBefore;
                if (FatalDst(ex)) throw new StopEx(DstMessage(ex));
                r.Failed.Add(rel + ": " + ex.Message);
                if (++consecutiveDstFail >= 10) throw new StopEx("Zu viele Fehler hintereinander. Letzter Fehler: " + ex.Message);
            }
            finally
            {
                // Byte-based progress capped at 99 so only the end of the run reports 100.
                // Example: 250 of 1,000 MB copied gives 25. With no planned bytes it counts files
                // instead: file 3 of 4 gives 75.
                int pct = totalBytes > 0 ? (int)Math.Min(99, doneBytes * 100 / totalBytes) : (int)(idx * 100L / Math.Max(1, count));
                rep.Progress(pct, string.Format(CultureInfo.CurrentCulture, "{0} von {1}: {2}", idx, count, rel));
            }
        }

        /// <summary>
        /// Builds the run-stopping message, with separate wording for a full target and an
        /// unavailable one.
        /// </summary>
        private static string DstMessage(Exception ex)
        {
            int w = Fs.Win32(ex);
            if (w == 112 || w == 39) return "Das Ziel ist voll. Es wurde nichts beschädigt; bereits gesicherte Dateien sind gültig. Schaffen Sie Platz und starten Sie die Sicherung erneut.";
            return "Das Ziel ist nicht mehr erreichbar oder nicht beschreibbar (" + ex.Message + "). Bereits gesicherte Dateien sind gültig; stecken Sie das Ziel wieder an und starten Sie die Sicherung erneut.";
        }

        // gibt den SHA-256-Hex der Kopie zurück. Bei Lese-Fehler an der Quelle: SrcEx, Ziel-Hilfsdatei bleibt zum Aufräumen; bei Schreib-Fehler im Ziel: DstEx.
        private string CopyToTemp(SrcFile f, string tmp, out long total)
        {
            // Copies f into the temp file and returns the SHA-256 hex of the bytes read. Source
            // open or read errors are wrapped in SrcEx and target errors in DstEx, so CopyOne can
            // tell them apart. total returns the number of bytes written.
            FileStream src = null, dstS = null;
            total = 0;
            try
            {
                // The sharing flags let files be read while other programs have them open for
                // writing or deleting.
                try { src = new FileStream(PathUtil.Lp(f.Full), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan); }
                catch (Exception ex) { throw new SrcEx(ex); }
                // CreateNew never overwrites an existing file at the temp path.
                try { dstS = new FileStream(PathUtil.Lp(tmp), FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.None); }
                catch (Exception ex) { throw new DstEx(ex); }
                using (var sha = SHA256.Create())
                {
                    // Each 1 MiB chunk is hashed before it is written, so the hash describes
                    // exactly the bytes taken from the source.
                    var buf = new byte[1024 * 1024];
                    while (true)
                    {
                        if (rep.Cancel) throw new OperationCanceledException();
                        int n;
                        try { n = src.Read(buf, 0, buf.Length); } catch (Exception ex) { throw new SrcEx(ex); }
                        if (n <= 0) break;
                        sha.TransformBlock(buf, 0, n, null, 0);
                        try
                        {
                            // The hook gets the byte offset before each write.
                            if (o.Hook != null) o.Hook("write", total);
                            dstS.Write(buf, 0, n);
                        }
                        catch (Exception ex) { throw new DstEx(ex); }
                        total += n; doneBytes += n;
                        if (totalBytes > 0) rep.Progress((int)Math.Min(99, doneBytes * 100 / totalBytes), f.Label + "\\" + f.Rel);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    try
                    {
                        // Flush(true) also flushes to disk before the length check. The stream is
                        // closed before the timestamp is set by path. The source mtime is copied
                        // so the next comparison sees the file as equal.
                        dstS.Flush(true);
                        if (dstS.Length != total) throw new IOException("Geschriebene Größe weicht ab");
                        dstS.Dispose(); dstS = null;
                        File.SetLastWriteTimeUtc(PathUtil.Lp(tmp), f.MtimeUtc);
                    }
                    catch (Exception ex) { throw new DstEx(ex); }
                    // TransformFinalBlock with length 0 has completed the hash, so Hash is
                    // available here.
                    return PathUtil.Hex(sha.Hash);
                }
            }
            finally
            {
                // Closes whatever is still open on every exit path.
                if (dstS != null) { try { dstS.Dispose(); } catch { } }
                if (src != null) { try { src.Dispose(); } catch { } }
            }
        }

        // Nur innerhalb der Engine geworfen und gefangen: Lauf beenden, Lesefehler an der Quelle, Schreibfehler im Ziel.
        private sealed class StopEx : Exception { public StopEx(string message) : base(message) { } }
        /// <summary>
        /// The wrappers keep the original exception as InnerException, which CopyOne uses for
        /// reasons and fatal-target checks.
        /// </summary>
        private sealed class SrcEx : Exception { public SrcEx(Exception inner) : base(inner.Message, inner) { } }
        private sealed class DstEx : Exception { public DstEx(Exception inner) : base(inner.Message, inner) { } }

        /// <summary>
        /// One readable source file: Rel is relative to the source root and Full is the absolute
        /// path.
        /// </summary>
        private sealed class SrcFile { public string Label; public string Rel, Full; public long Size; public DateTime MtimeUtc; public FileAttributes Attr; }
        /// <summary>
        /// All scan and plan data for one source, keyed by its label.
        /// </summary>
        private sealed class LabelPlan
        {
            public string Label, Source;
            public List<SrcFile> Files = new List<SrcFile>();
            public List<string> Dirs = new List<string>();
            public List<string> Unreadable = new List<string>();
            public List<string> Skipped = new List<string>();
            /// <summary>
            /// Every file path found in the source, including skipped ones. It decides which target
            /// files count as deleted.
            /// </summary>
            public HashSet<string> SourceRelSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Files currently under current\&lt;label&gt;, keyed by relative path, as filled by
            /// WalkTarget.
            /// </summary>
            public Dictionary<string, FsEntry> TargetFiles = new Dictionary<string, FsEntry>(StringComparer.OrdinalIgnoreCase);
            public int NewCount, UpdCount;
            /// <summary>
            /// Tells whether rel lies inside a folder that could not be read or followed. Example:
            /// with "Fotos" unreadable, "Fotos\a.jpg" matches but "Fotos2\a.jpg" does not. An empty
            /// entry would match every path.
            /// </summary>
            public bool UnderUnreadable(string rel)
            {
                foreach (var u in Unreadable) { if (u.Length == 0 || rel.StartsWith(u + "\\", StringComparison.OrdinalIgnoreCase)) return true; }
                return false;
            }
        }
    }
}
