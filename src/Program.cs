/*
 * Starts either the Windows Forms window or a console command run, depending on whether any
 * arguments were given. In console mode, Cli.Run picks the command word out of the arguments,
 * Parse collects the remaining options, and the settings file is loaded from --konfig or the
 * default path. The command switch then runs one of several commands: status, preview or backup,
 * verify, restore test, reminder, or a scheduled-task command. Commands that read or write the
 * target take RunLock first, so only one run happens at a time. Results are written back into the
 * settings only when the record flag allows it. Exit codes are 0 for success, 1 for warnings and 2
 * for errors, and any exception that escapes a command becomes 2.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorsaNia
{
    internal static class Program
    {
        /// <summary>
        /// Win32 call that attaches this GUI-subsystem process to a console; the return value is
        /// ignored, so when there is no console to attach to, Console output is simply lost.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        /// <summary>
        /// Single-threaded apartment is required by Windows Forms, both for MainForm and for the
        /// MessageBox that --erinnerung can show.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // With no arguments at all, the window opens and the exit code is 0 once it is closed.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }
            // -1 means the parent process's console, so text printed by the commands appears in
            // the command window that started the program. Without kernel32 (Mono on Linux) the
            // call throws; the console is already attached there.
            try { AttachConsole(-1); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
            try
            {
                return Cli.Run(args);
            }
            catch (Exception ex)
            {
                // Any exception that escapes a command is reported with its message only, and it
                // shares exit code 2 with ordinary failures.
                Console.WriteLine("Fehler: " + ex.Message);
                return 2;
            }
        }
    }

    internal static class Cli
    {
        /// <summary>
        /// Filled by Parse. Count defaults to 10 and is the restore-test sample size. Rest collects
        /// arguments that do not start with "--", such as the restore-test folder, a time or an
        /// interval.
        /// </summary>
        private sealed class Options
        {
            public System.Collections.Generic.List<string> Sources = new System.Collections.Generic.List<string>();
            public string Target;
            public string ConfigPath;
            public bool Exact;
            public bool All;
            public int Count = 10;
            public bool NewTarget;
            public bool Text;
            public bool Force;
            public System.Collections.Generic.List<string> Rest = new System.Collections.Generic.List<string>();
        }

        // Meldung wenn ein zweiter Start in genau diesem Augenblick laeuft.
        private const string BusyText = "Es läuft bereits eine Sicherung oder Prüfung (Oberfläche oder Zeitplan). Bitte warten Sie, bis sie fertig ist.";

        private static void Out(string s) => Console.WriteLine(s);

        /// <summary>
        /// Walks every argument except the command at cmdIndex and stops at the first error,
        /// returning a partly filled Options object. Callers must check error before using the
        /// result. Option names are matched case-insensitively, but values keep their original
        /// case. Example: "--sichern --quelle C:\A --ziel E:\" with cmdIndex 0 gives Sources [C:\A]
        /// and Target E:\.
        /// </summary>
        private static Options Parse(string[] a, int cmdIndex, out string error)
        {
            error = null;
            Options o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                string t = a[i].ToLowerInvariant();
                if (i == cmdIndex) continue;
                // The lambda captures the loop variable and increments it, so the value it returns
                // is consumed and not examined again as an option. It returns null when the option
                // is the last argument.
                Func<string> next = () => i + 1 < a.Length ? a[++i] : null;
                switch (t)
                {
                    case "--quelle":
                        {
                            string v = next();
                            if (v == null) { error = "--quelle braucht einen Ordner"; return o; }
                            o.Sources.Add(v);
                            break;
                        }
                    case "--ziel":
                        o.Target = next(); if (o.Target == null) { error = "--ziel braucht einen Ordner"; return o; }
                        break;
                    case "--konfig":
                        o.ConfigPath = next(); if (o.ConfigPath == null) { error = "--konfig braucht eine Datei"; return o; }
                        break;
                    case "--genau": o.Exact = true; break;
                    case "--alle": o.All = true; break;
                    case "--neues-ziel": o.NewTarget = true; break;
                    case "--text": o.Text = true; break;
                    case "--jetzt": o.Force = true; break;
                    case "--anzahl":
                        { string v = next();
                          // NumberStyles.None rejects signs, spaces and group separators, so "+5"
                          // or " 5" fail just like 0 or 100001.
                          if (v == null || !int.TryParse(v, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) || n < 1 || n > 100000)
                          { error = "--anzahl braucht eine Zahl von 1 bis 100000"; return o; }
                          o.Count = n; break; }
                    default:
                        // A second command word such as "--pruefen" after "--status" also ends up
                        // here as an unknown option, because only the command at cmdIndex is
                        // skipped.
                        if (t.StartsWith("--", StringComparison.Ordinal)) { error = "Unbekannte Option: " + a[i]; return o; }
                        o.Rest.Add(a[i]);
                        break;
                }
            }
            return o;
        }

        private static Reporter ConsoleReporter()
        {
            // Each command builds its own reporter that prints every log line straight to the
            // console.
            return new Reporter { Log = s => Out(s) };
        }

        public static int Run(string[] args)
        {
            // Der Befehl steht normalerweise am Anfang: "--status --quelle A --ziel B", "--probelauf --quelle A --ziel B", "--wiederherstellungstest Z:\Test".
            string[] known = { "--status", "--probelauf", "--sichern", "--pruefen", "--wiederherstellungstest", "--erinnerung", "--aufgabe-anlegen", "--aufgabe-entfernen", "--aufgabe-status", "--geplant", "--zeitplan-intervall", "--zeitplan-taeglich", "--zeitplan-entfernen", "--zeitplan-status" };
            // The command may stand anywhere among the arguments, and the first known one wins;
            // for example, "--quelle A --status" gives ci = 2. If no known command is present,
            // args[0] is treated as the command. Main guarantees that args is not empty.
            int ci = Array.FindIndex(args, x => Array.IndexOf(known, x.ToLowerInvariant()) >= 0);
            if (ci < 0) ci = 0;
            string cmd = args[ci].ToLowerInvariant();
            // Help and version are only seen when no known command is present, because otherwise
            // cmd is that command.
            if (cmd == "--help" || cmd == "-h" || cmd == "-?" || cmd == "/?") { Out(Texts.CliHelp); return 0; }
            if (cmd == "--version") { Out("DW BackupWächter " + AppInfo.Version); return 0; }

            string error;
            Options o = Parse(args, ci, out error);
            if (error != null) { Out("Fehler: " + error + "\n\n" + Texts.CliHelp); return 2; }

            string cfgPath = o.ConfigPath ?? Config.DefaultPath;
            Config cfg = Config.Load(cfgPath);

            // explicitPairs is true as soon as --quelle or --ziel is given. Results are recorded
            // only when the saved settings are in use, or when an explicit pair comes with an
            // explicit --konfig file. Example: "--sichern --quelle A --ziel B" without --konfig
            // leaves the default settings untouched.
            bool explicitPairs = o.Sources.Count > 0 || o.Target != null;
            bool record = !explicitPairs || o.ConfigPath != null;

            // Sources and target fall back to the saved values independently, so "--ziel B" alone
            // pairs the saved sources with B.
            var sources = o.Sources.Count > 0 ? o.Sources : cfg.Sources;
            string target = o.Target ?? cfg.Target;

            switch (cmd)
            {
                case "--status":
                    {
                        Config c2 = cfg;
                        // With explicit paths, a temporary config is built that keeps only the
                        // saved reminder interval; it is never saved.
                        if (explicitPairs)
                        {
                            c2 = new Config { Sources = sources, Target = target, IntervalDays = cfg.IntervalDays };
                        }
                        var info = Status.Compute(c2, DateTime.UtcNow);
                        Out(info.Text);
                        if (!string.IsNullOrWhiteSpace(target))
                        {
                            bool tok = false;
                            // Any exception while checking the target is caught and reported as
                            // "not reachable".
                            try { tok = Fs.DirExists(PathUtil.Normalize(target)); } catch { }
                            Out("Ziel " + target + ": " + (tok ? "erreichbar" : "NICHT erreichbar (Stick nicht eingesteckt oder Netzlaufwerk getrennt?)"));
                        }
                        // The status level becomes the exit code: Bad gives 2, Warn gives 1,
                        // anything else 0.
                        return info.Level == StatusLevel.Bad ? 2 : info.Level == StatusLevel.Warn ? 1 : 0;
                    }
                case "--probelauf":
                case "--sichern":
                    return DoBackup(cmd == "--probelauf", o, cfg, cfgPath, record, sources, target);
                case "--pruefen":
                    {
                        if (string.IsNullOrWhiteSpace(target)) { Out("Es ist kein Ziel angegeben und keines gespeichert."); return 2; }
                        // If the lock is held by the window or a scheduled run, the command prints
                        // BusyText and exits with 2 without verifying.
                        using (RunLock.Handle lk0 = RunLock.TryAcquire())
                        {
                            if (lk0 == null) { Out(BusyText); return 2; }
                            VerifyResult v = Verifier.Verify(target, ConsoleReporter());
                            if (v.NoManifest || v.Aborted) Out(v.Message);
                            // Only the first 50 problems are printed; the exit code still reflects
                            // all of them through AllOk.
                            foreach (string p in v.Problems.Take(50)) Out("  " + p);
                            // The verify result is stored only when record is true and the checked
                            // target is the saved one. ScheduledRun.Refresh runs on the loaded config
                            // before the result is recorded and saved.
                            if (record && (o.Target == null || (!string.IsNullOrWhiteSpace(cfg.Target) && string.Equals(PathUtil.Normalize(o.Target), PathUtil.Normalize(cfg.Target), StringComparison.OrdinalIgnoreCase))))
                            {
                                ScheduledRun.Refresh(cfg, cfgPath);
                                cfg.RecordVerify(v, DateTime.UtcNow);
                                TrySave(cfg, cfgPath);
                            }
                            return v.AllOk ? 0 : 2;
                        }
                    }
                case "--wiederherstellungstest":
                    {
                        if (string.IsNullOrWhiteSpace(target)) { Out("Es ist kein Ziel angegeben und keines gespeichert."); return 2; }
                        // The first positional argument is the test folder; without one, the
                        // user's temp folder is used.
                        string testDir = o.Rest.Count > 0 ? o.Rest[0] : System.IO.Path.GetTempPath();
                        using (RunLock.Handle lk1 = RunLock.TryAcquire())
                        {
                            if (lk1 == null) { Out(BusyText); return 2; }
                            // A sample is taken unless --alle is given, and its size comes from
                            // --anzahl. The current tick count is passed as the last argument, so
                            // it differs between runs. The restore-test result is never recorded
                            // in the settings.
                            RestoreResult r = RestoreTester.Run(target, testDir, sources, !o.All, o.Count, ConsoleReporter(), null, null, Environment.TickCount);
                            if (r.Aborted) Out(r.Message);
                            foreach (string p in r.Problems.Take(50)) Out("  " + p);
                            return r.AllOk ? 0 : 2;
                        }
                    }
                case "--erinnerung":
                    {
                        var info = Status.Compute(cfg, DateTime.UtcNow);
                        // A reminder is due when the backup is overdue or the status level is Bad.
                        bool red = info.Overdue || info.Level == StatusLevel.Bad;
                        // Without --text and with nothing due, the command exits silently with 0.
                        if (!red) { if (o.Text) Out("Keine Erinnerung nötig. " + info.Text); return 0; }
                        if (o.Text) { Out("ERINNERUNG: " + info.Text); return 1; }
                        Application.EnableVisualStyles();
                        if (MessageBox.Show(info.Text + "\n\nSoll der BackupWächter jetzt geöffnet werden?", "DW BackupWächter - Erinnerung",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            // Starting the executable again without arguments opens the window,
                            // because Main runs the GUI when there are no arguments; a failure to
                            // start is ignored.
                            try { System.Diagnostics.Process.Start(Application.ExecutablePath); } catch { }
                        }
                        // Exit code 1 signals that a reminder was due, whichever button was
                        // chosen.
                        return 1;
                    }
                case "--aufgabe-anlegen":
                    {
                        string t = o.Rest.Count > 0 ? o.Rest[0] : "10:00";
                        // Accepts hours 0 to 23 with one or two digits and minutes 00 to 59. For
                        // example, "9:05" passes and "24:00" is rejected.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(t, @"^([01]?\d|2[0-3]):[0-5]\d$"))
                        { Out("Ungültige Uhrzeit. Format: HH:mm, zum Beispiel 10:00"); return 2; }
                        string err;
                        bool ok = ReminderTask.Create(Application.ExecutablePath, t, "TorsaNia-Erinnerung", out err);
                        Out(ok ? ("Erinnerungsaufgabe 'TorsaNia-Erinnerung' angelegt (täglich " + t + "). Sie zeigt nur eine Erinnerung an und sichert nichts.") : ("Aufgabe konnte nicht angelegt werden: " + err));
                        // The reminder flag in the settings changes only when the task call
                        // succeeded and record is true.
                        if (ok && record) { cfg.ReminderTask = true; TrySave(cfg, cfgPath); }
                        return ok ? 0 : 2;
                    }
                case "--aufgabe-entfernen":
                    {
                        string err;
                        bool ok = ReminderTask.Remove("TorsaNia-Erinnerung", out err);
                        Out(ok ? "Erinnerungsaufgabe entfernt." : ("Aufgabe konnte nicht entfernt werden (war sie angelegt?): " + err));
                        if (ok && record) { cfg.ReminderTask = false; TrySave(cfg, cfgPath); }
                        return ok ? 0 : 2;
                    }
                case "--aufgabe-status":
                    Out(ReminderTask.Exists("TorsaNia-Erinnerung") ? "Erinnerungsaufgabe 'TorsaNia-Erinnerung' ist angelegt." : "Es ist keine Erinnerungsaufgabe angelegt.");
                    return 0;
                case "--geplant":
                    // Unlike the schedule commands, this command refuses explicit paths even when
                    // --konfig is given; it always uses the saved pair. It passes local time
                    // rather than UTC, and --jetzt sets force.
                    if (explicitPairs) { Out("--geplant verwendet die gespeicherten Einstellungen; --quelle und --ziel sind hier nicht erlaubt."); return 2; }
                    {
                        ScheduledResult r = ScheduledRun.Execute(cfg, cfgPath, ConsoleReporter(), DateTime.Now, force: o.Force);
                        Out(r.Message);
                        return r.Exit;
                    }
                case "--zeitplan-taeglich":
                case "--zeitplan-intervall":
                    {
                        // Changing the schedule requires recording, because the scheduled task
                        // runs --geplant, which reads only saved settings.
                        if (!record) { Out("Der Zeitplan gilt für die gespeicherten Einstellungen; --quelle und --ziel sind hier nur zusammen mit --konfig erlaubt."); return 2; }
                        bool intv = cmd == "--zeitplan-intervall";
                        string v = o.Rest.Count > 0 ? o.Rest[0] : null;
                        // Both values start from the saved settings, so setting one mode keeps the
                        // other mode's value. For example, "--zeitplan-taeglich 00:00" leaves
                        // ScheduleMinutes unchanged.
                        int min = cfg.ScheduleMinutes;
                        string tim = cfg.ScheduleTime;
                        if (intv)
                        {
                            if (v == null || !Schedule.TryParseInterval(v, out min))
                            { Out("Ungültiges Intervall. Erlaubt sind 5 bis 1439 Minuten, zum Beispiel 120, 90m oder 2h."); return 2; }
                        }
                        if (!intv)
                        {
                            if (v == null || !Schedule.TryParseTime(v, out tim))
                            { Out("Ungültige Uhrzeit. Format: HH:mm, zum Beispiel 00:00"); return 2; }
                        }
                        ScheduleMode m = intv ? ScheduleMode.Interval : ScheduleMode.Daily;
                        string err;
                        // --konfig: die Aufgabe fordert dann genau diese Datei an.
                        string ext = o.ConfigPath != null ? "--konfig \"" + System.IO.Path.GetFullPath(o.ConfigPath) + "\"" : null;
                        bool ok = ReminderTask.CreateSchedule(Application.ExecutablePath, m, min, tim, "TorsaNia-Zeitplan", out err, ext);
                        // The settings are changed only after the Windows task was created, so a
                        // failure leaves the saved schedule as it was.
                        if (!ok) { Out("Zeitplan-Aufgabe konnte nicht angelegt werden: " + err); return 2; }
                        // An explicit pair is saved together with the schedule, so later --geplant
                        // runs back up that pair.
                        if (explicitPairs) { cfg.Sources = new System.Collections.Generic.List<string>(sources); cfg.Target = target; }
                        cfg.Mode = m; cfg.ScheduleMinutes = min; cfg.ScheduleTime = tim;
                        TrySave(cfg, cfgPath);
                        Out("Zeitplan eingerichtet: " + Schedule.Describe(cfg) + ". Die Windows-Aufgabe 'TorsaNia-Zeitplan' startet '--geplant' (nur Ihr Benutzerkonto, Sie müssen angemeldet sein).");
                        return 0;
                    }
                case "--zeitplan-entfernen":
                    {
                        if (!record) { Out("Der Zeitplan gilt für die gespeicherten Einstellungen; --quelle und --ziel sind hier nur zusammen mit --konfig erlaubt."); return 2; }
                        string err;
                        bool ok = ReminderTask.Remove("TorsaNia-Zeitplan", out err);
                        // The mode is switched off and saved, with exit code 0, even when no task
                        // existed or removing it failed.
                        cfg.Mode = ScheduleMode.Off;
                        TrySave(cfg, cfgPath);
                        Out(ok ? "Zeitplan entfernt." : ("Zeitplan ausgeschaltet. Eine Windows-Aufgabe war nicht vorhanden oder ließ sich nicht entfernen: " + err));
                        return 0;
                    }
                case "--zeitplan-status":
                    {
                        bool exists = ReminderTask.Exists("TorsaNia-Zeitplan");
                        // Read-only report; it needs no lock and no record permission.
                        Out("Zeitplan: " + Schedule.Describe(cfg) + ". Nächste Sicherung: " + Schedule.NextText(cfg, DateTime.Now) + ". Windows-Aufgabe: " + (exists ? "angelegt" : "nicht angelegt") + ".");
                        return 0;
                    }
                default:
                    // Reached only when args[0] is neither a known command nor help or version,
                    // since every known command has its own case. The argument is echoed in its
                    // original case.
                    Out("Unbekannte Option: " + args[0] + "\n\n" + Texts.CliHelp);
                    return 2;
            }
        }

        private static void TrySave(Config cfg, string path)
        {
            // A failed save is only printed as a note and never changes the exit code.
            try { cfg.Save(path); } catch (Exception ex) { Out("Hinweis: Einstellungen konnten nicht gespeichert werden: " + ex.Message); }
        }

        private static int DoBackup(bool dry, Options o, Config cfg, string cfgPath, bool record, System.Collections.Generic.List<string> sources, string target)
        {
            // A preview takes no lock, so it can run while another backup or verify is in
            // progress. A real backup exits with 2 when the lock is held.
            if (dry) return DoBackupCore(dry, o, cfg, cfgPath, record, sources, target);
            using (RunLock.Handle lk = RunLock.TryAcquire())
            {
                if (lk == null) { Out(BusyText); return 2; }
                return DoBackupCore(dry, o, cfg, cfgPath, record, sources, target);
            }
        }

        private static int DoBackupCore(bool dry, Options o, Config cfg, string cfgPath, bool record, System.Collections.Generic.List<string> sources, string target)
        {
            // Nothing is run, and the exit code is 2, when there are no sources or no target,
            // whether given on the command line or saved.
            if (sources.Count == 0 || string.IsNullOrWhiteSpace(target))
            {
                Out("Es sind keine Quellordner und/oder kein Ziel angegeben. Verwenden Sie --quelle <Ordner> und --ziel <Ordner> oder richten Sie die Oberfläche einmal ein.");
                return 2;
            }
            // The source list is copied. The saved target id is passed only when recording, so
            // one-off runs with explicit paths are not checked against it. --neues-ziel sets
            // AllowNewTarget.
            var opts = new BackupOptions
            {
                Sources = new System.Collections.Generic.List<string>(sources),
                Target = target,
                DryRun = dry,
                HashCompare = o.Exact,
                AllowNewTarget = o.NewTarget,
                ExpectedTargetId = record ? cfg.TargetId : null
            };
            var eng = new BackupEngine(opts, ConsoleReporter());
            RunResult res = eng.Run();

            if (dry)
            {
                // The plan is capped at 100 lines, and the skipped, failed and warning lists at 30
                // each; the exit code still counts all entries.
                foreach (string p in res.Plan.Take(100)) Out("  " + p);
                if (res.Plan.Count > 100) Out("  ... (weitere nicht angezeigt)");
            }
            Out("");
            foreach (string s in res.Skipped.Take(30)) Out("  übersprungen: " + s);
            foreach (string f in res.Failed.Take(30)) Out("  Fehler: " + f);
            foreach (string w in res.Warnings.Take(30)) Out("  Hinweis: " + w);
            if (res.NeedsConfirmation) Out("Wenn dies ein neues Ziel sein soll, wiederholen Sie den Aufruf mit --neues-ziel.");
            if (!string.IsNullOrEmpty(res.LogPath)) Out("Protokoll: " + res.LogPath);

            // Preview runs never touch the settings. A real run records its result, and it also
            // stores the explicit source and target pair, since a pair can only get here with
            // --konfig.
            if (!dry && record)
            {
                // Die Quellen gehören zu genau diesem Ziel und werden als Paar gespeichert.
                if (o.Sources.Count > 0 || o.Target != null)
                {
                    cfg.Sources = new System.Collections.Generic.List<string>(sources);
                    cfg.Target = target;
                }
                cfg.RecordBackup(res, DateTime.UtcNow);
                TrySave(cfg, cfgPath);
            }
            // Verification runs only after a real, complete backup that wrote its checklist. When
            // recording, the saved AutoVerify option decides; one-off runs always verify.
            if (!dry && !res.Aborted && res.ManifestWritten && (cfg.AutoVerify || !record))
            {
                Out(""); Out("Prüfe die Sicherung gegen die Prüfliste ...");
                VerifyResult vr = Verifier.Verify(target, ConsoleReporter());
                foreach (string p in vr.Problems.Take(30)) Out("  " + p);
                if (record) { cfg.RecordVerify(vr, DateTime.UtcNow); TrySave(cfg, cfgPath); }
                // A failed verification returns 2 before the backup's own result is looked at.
                if (!vr.AllOk) return 2;
            }
            // An abort or any failed file gives 2, skipped files give 1, and warnings alone still
            // give 0.
            if (res.Aborted || res.Failed.Count > 0) return 2;
            if (res.Skipped.Count > 0) return 1;
            return 0;
        }
    }

    public static class Texts
    {
        public const string Usage =
@"DW BackupWächter - Nutzung

EINRICHTEN
- Quellordner: 'Ordner hinzufügen ...' wählt die Ordner, die gesichert werden sollen. Sie werden nur gelesen, nie verändert.
- Ziel: USB-Stick, externe Platte oder Netzlaufwerk wählen. Das Ziel darf nicht in einem Quellordner liegen.
  Im Ziel entsteht der Ordner 'BackupWaechter' mit den Unterordnern aktuell, versionen, pruefliste und protokoll.

SICHERN
- 'Vorschau' zeigt, was kopiert würde, und verändert nichts.
- 'Jetzt sichern' kopiert Neues und Geändertes (beim ersten Mal alles). Zuerst wird geprüft, ob im Ziel genug Platz ist.
- Geänderte oder in der Quelle gelöschte Dateien wandern im Ziel nach 'versionen\<Datum_Uhrzeit>'. Es wird nichts endgültig gelöscht.
- Gesperrte oder nicht lesbare Dateien werden übersprungen und im Protokoll genannt. Der Lauf geht weiter.
- 'Abbrechen' beendet den Lauf sauber. Bereits kopierte Dateien bleiben gültig, der nächste Lauf macht weiter.
- Jede Sicherung schreibt eine SHA-256-Prüfliste und ein Protokoll ins Ziel.
- Option 'Genau vergleichen': Auch bei gleicher Größe und Zeit werden die Inhalte per SHA-256 verglichen (langsamer).

PRÜFEN
- 'Sicherung prüfen' vergleicht alle Dateien im Ziel mit der Prüfliste (SHA-256) und meldet fehlende, veränderte oder nicht lesbare Dateien.
- Option 'Nach dem Sichern prüfen': macht das automatisch nach jeder Sicherung.
- 'Wiederherstellungstest ...' holt eine zufällige Stichprobe (oder alle Dateien) in einen getrennten Testordner zurück
  und vergleicht sie mit der Prüfliste. Der Testordner darf weder im Ziel noch in einem Quellordner liegen.

STATUS UND ERINNERUNG
- Oben steht in Klartext, wann zuletzt gesichert wurde und ob alle Dateien geprüft sind.
- 'Erinnern nach ... Tagen': ist die letzte Sicherung älter, wird der Status als überfällig markiert.
- 'Tägliche Erinnerung einrichten ...' legt auf Ihren ausdrücklichen Wunsch eine geplante Aufgabe in der Windows-Aufgabenplanung an
  (nur für Ihr Benutzerkonto). Sie zeigt nur eine Erinnerung an und sichert nichts. 'Erinnerung entfernen' löscht sie wieder.

ZEITPLAN (AUTOMATISCH SICHERN)
- 'Zeitplan ...' legt fest, wann automatisch gesichert wird: in einem Abstand (zum Beispiel alle 2 Stunden, 5 Minuten bis 23 Stunden 59)
  oder täglich zu einer Uhrzeit (zum Beispiel 00:00). Gesichert wird jede Datei einzeln und nur, wenn sie neu oder geändert ist.
- Ist das Programm geöffnet, prüft es jede halbe Minute, ob eine Sicherung fällig ist. Mit der Option 'Auch ohne geöffnetes Programm'
  legt es zusätzlich eine Windows-Aufgabe an (nur Ihr Benutzerkonto, Sie müssen angemeldet sein). Sie startet '--geplant'.
- Ist das Ziel nicht erreichbar (Stick nicht eingesteckt), wird nichts gesichert und beim nächsten Auslöser erneut versucht.
- Es läuft nie mehr als eine Sicherung gleichzeitig.

KOMMANDOZEILE
  TorsaNia.exe --status | --probelauf | --sichern | --pruefen | --wiederherstellungstest [Ordner] | --help | --version
  Optionen: --quelle <Ordner> (mehrfach), --ziel <Ordner>, --konfig <Datei>, --genau, --alle, --anzahl <n>, --neues-ziel
  '--probelauf' ändert nichts im Ziel, '--sichern' kopiert wirklich. Ohne --quelle/--ziel gelten die gespeicherten Einstellungen.
  Erinnerung: --erinnerung [--text], --aufgabe-anlegen [HH:mm], --aufgabe-entfernen, --aufgabe-status
  Zeitplan: --zeitplan-intervall <120|90m|2h>, --zeitplan-taeglich <HH:mm>, --zeitplan-entfernen, --zeitplan-status, --geplant [--jetzt]
  Rückgabewert: 0 = in Ordnung, 1 = mit Hinweisen (zum Beispiel übersprungene Dateien), 2 = Fehler oder Abbruch.

WICHTIG
- Die Sicherung ist nicht verschlüsselt. Bewahren Sie Stick oder Platte sicher auf.
- Eine einzige Kopie ist keine vollständige Datensicherung. Halten Sie nach Möglichkeit ein zweites Ziel an einem anderen Ort bereit.
- Alte Versionen im Ordner 'versionen' löscht das Programm nie; das können Sie bei Platzmangel selbst im Explorer tun.

DATENSCHUTZ
- Alles geschieht lokal. Es gibt keine Netzwerkverbindung des Programms, keine Telemetrie, keine Konten.
- Einstellungen: %APPDATA%\TorsaNia\konfig.txt

Lizenz: MIT. Keine Gewährleistung.
Kontakt: https://tools.example/";

        /// <summary>
        /// Printed for --help, after a parse error and for an unknown command; the version text is
        /// inserted when the class is initialised.
        /// </summary>
        public static readonly string CliHelp =
@"DW BackupWächter " + AppInfo.Version + @" - einfache Sicherung mit Prüfliste, Wiederherstellungstest und Erinnerung

Aufruf:
  TorsaNia.exe                       Oberfläche starten
  TorsaNia.exe --status              Status in Klartext (Rückgabewert 0 ok, 1 Hinweis, 2 Problem)
  TorsaNia.exe --probelauf           zeigt, was gesichert würde; ändert nichts
  TorsaNia.exe --sichern             Sicherung ausführen (Quelle wird nur gelesen)
  TorsaNia.exe --pruefen             Sicherung gegen die SHA-256-Prüfliste prüfen
  TorsaNia.exe --wiederherstellungstest [Ordner] [--alle] [--anzahl n]
                                             Stichprobe in einen Testordner zurückholen und vergleichen
  TorsaNia.exe --erinnerung [--text] erinnert, wenn die Sicherung überfällig ist
  TorsaNia.exe --aufgabe-anlegen [HH:mm] | --aufgabe-entfernen | --aufgabe-status
  TorsaNia.exe --help | --version

Optionen: --quelle <Ordner> (mehrfach), --ziel <Ordner>, --konfig <Datei>, --genau (Prüfsummen vergleichen),
          --neues-ziel (anderes Ziel als bisher ausdrücklich bestätigen)
Ohne --quelle/--ziel werden die gespeicherten Einstellungen aus %APPDATA%\TorsaNia\konfig.txt benutzt.
Im Ziel wird nichts endgültig gelöscht. Keine Netzwerkverbindung, keine Telemetrie.";
    }
}
