/*
 * The rules the commands rest on: what the engine copies, versions and leaves alone, the space
 * check, the checklist's damage handling, the check's and the restore test's cases, status levels,
 * schedule parsing and due times, the settings file and the CLI's record rule.
 */
using System;
using System.IO;
using System.Linq;
using TorsaNia;
using Xunit;

namespace TorsaNia.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each call is a full engine run against the same target with no reporter, so repeated
        /// calls within one test build on what the previous run left in ziel. The optional action
        /// edits the options before the run, which is how tests inject a clock, a free-space
        /// function or another target.
        /// </summary>
        private static RunResult Backup(Sandbox sb, Action<BackupOptions> change = null)
        {
            var o = new BackupOptions { Sources = { sb.P("Daten") }, Target = sb.P("ziel") };
            change?.Invoke(o);
            return new BackupEngine(o, null).Run();
        }

        /// <summary>
        /// The first run fills the target with a.txt and sub/b.txt. Both are then removed, so the
        /// second run sees an empty source beside a target holding 2 files. It must warn and move
        /// nothing to versions, and b.txt must stay in aktuell.
        /// </summary>
        [Fact]
        public void Empty_source_beside_a_full_target_moves_nothing_to_versions()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                Backup(sb);
                File.Delete(sb.P("Daten/a.txt"));
                Directory.Delete(sb.P("Daten/sub"), true);
                var r = Backup(sb);
                Assert.False(r.Aborted);
                Assert.Contains(r.Warnings, w => w.Contains("ist leer, im Ziel liegen aber 2 Dateien"));
                Assert.Equal(0, r.MovedToVersions);
                Assert.True(File.Exists(sb.P("ziel/BackupWaechter/aktuell/Daten/sub/b.txt")));
            }
        }

        [Fact]
        public void Too_little_space_aborts_before_copying()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // FreeSpace maps a path to free bytes, here 10 × 1024 × 1024 = 10,485,760. With
                // this value the run must abort, while 11 MiB in the last line must not, so for
                // the two small sandbox files the space rule falls between those values.
                var r = Backup(sb, o => o.FreeSpace = _ => 10 * 1024 * 1024);
                Assert.True(r.Aborted && r.InsufficientSpace);
                Assert.StartsWith("Zu wenig freier Platz im Ziel", r.AbortReason);
                // The abort must come before aktuell is even created, so nothing half-copied is
                // left behind.
                Assert.False(Directory.Exists(sb.P("ziel/BackupWaechter/aktuell")));
                Assert.False(Backup(sb, o => o.FreeSpace = _ => 11 * 1024 * 1024).Aborted);
            }
        }

        [Fact]
        public void Target_inside_a_source_is_refused_but_a_sibling_with_a_longer_name_is_not()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                var inside = Backup(sb, o => o.Target = sb.Dir("Daten/ziel"));
                Assert.True(inside.Aborted);
                Assert.StartsWith("Das Ziel darf nicht innerhalb eines Quellordners liegen", inside.AbortReason);
                // Daten2 starts with the same letters as the source Daten. It is still accepted,
                // so the inside-a-source rule must compare whole path segments, not text prefixes.
                Assert.False(Backup(sb, o => o.Target = sb.Dir("Daten2")).Aborted);
            }
        }

        [Fact]
        public void Cancel_stops_the_run_before_copying()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // Cancel is already set when Run starts, so the run stops before any file reaches
                // aktuell/Daten.
                var rep = new Reporter { Cancel = true };
                var r = new BackupEngine(new BackupOptions { Sources = { sb.P("Daten") }, Target = sb.P("ziel") }, rep).Run();
                Assert.True(r.Aborted);
                Assert.StartsWith("Vom Benutzer abgebrochen", r.AbortReason);
                Assert.False(Directory.Exists(sb.P("ziel/BackupWaechter/aktuell/Daten")));
            }
        }

        [Fact]
        public void A_damaged_newest_checklist_is_passed_over_and_counted()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // Fixed clocks one day apart give the two checklists distinct timestamped names.
                // The assert below shows ListFiles puts the newest first.
                Backup(sb, o => o.Now = () => new DateTime(2026, 1, 1, 10, 0, 0));
                sb.Write("Daten/c.txt", "drei");
                Backup(sb, o => o.Now = () => new DateTime(2026, 1, 2, 10, 0, 0));
                var lay = new Layout(sb.P("ziel"));
                string newest = Manifest.ListFiles(lay).First();
                Assert.EndsWith("pruefliste_20260102_100000.txt", newest);

                string text = File.ReadAllText(newest);
                // Cutting the newest checklist to half its characters damages it. LoadLatest must
                // skip it, count 1 invalid and fall back to the first run's list, which has two
                // entries (a.txt and sub/b.txt).
                File.WriteAllText(newest, text.Substring(0, text.Length / 2));
                var m = Manifest.LoadLatest(lay, out int invalid);
                Assert.Equal(1, invalid);
                Assert.Equal("20260101_100000", m.Run);
                Assert.Equal(2, m.Entries.Count);

                // Swapping c.txt for C.txt keeps the length the same but changes the text. This
                // edit must also be caught as invalid.
                File.WriteAllText(newest, text.Replace("c.txt", "C.txt"));
                Manifest.LoadLatest(lay, out invalid);
                Assert.Equal(1, invalid);

                // Deleting the oldest list, the only valid one, leaves nothing usable. The result
                // is null, while the damaged newest list is still counted.
                File.Delete(Manifest.ListFiles(lay).Last());
                Assert.Null(Manifest.LoadLatest(lay, out invalid));
                Assert.Equal(1, invalid);
            }
        }

        [Fact]
        public void Verify_tells_missing_resized_changed_and_unsafe_entries_apart()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // With c.txt there are three real files. The injected entry below makes the listed
                // total 4.
                sb.Write("Daten/c.txt", "drei");
                Backup(sb);
                var lay = new Layout(sb.P("ziel"));
                // Each file gets one kind of damage. a.txt is deleted (missing). b.txt goes from
                // "zwei" to "zwei!", one character longer (size). c.txt becomes "DREI", same
                // length but different content (hash). extra.txt is not in the list at all
                // (extra).
                File.Delete(sb.P("ziel/BackupWaechter/aktuell/Daten/a.txt"));
                sb.Write("ziel/BackupWaechter/aktuell/Daten/sub/b.txt", "zwei!");
                sb.Write("ziel/BackupWaechter/aktuell/Daten/c.txt", "DREI");
                sb.Write("ziel/BackupWaechter/aktuell/Daten/extra.txt", "x");
                var m = Manifest.LoadLatest(lay, out _);
                // This entry climbs out of aktuell with ..\..\.. and must be counted as unreadable
                // and reported as an unsafe path.
                m.Entries["..\\..\\..\\konfig.txt"] = new ManifestEntry { Path = "..\\..\\..\\konfig.txt", Hash = "00", Size = 1 };
                // Overwriting the newest checklist lets Verify load it with the added entry. The
                // total of 4 shows it is accepted.
                m.Write(Manifest.ListFiles(lay).First());

                var v = Verifier.Verify(sb.P("ziel"), null);
                // Ok is 0 because every listed entry has exactly one fault.
                Assert.Equal((4, 1, 1, 1, 1, 0, 1), (v.Total, v.Missing, v.SizeMismatch, v.HashMismatch, v.Unreadable, v.Ok, v.Extra));
                Assert.Contains("unsicherer Pfad in Prüfliste: ..\\..\\..\\konfig.txt (", string.Join("\n", v.Problems));
                Assert.False(v.AllOk);
                Assert.True(File.Exists(v.LogPath));
            }
        }

        [Fact]
        public void Verify_without_checklist_or_when_cancelled_is_not_a_result()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // Before any backup there is no checklist, so the result is NoManifest rather than
                // a failed check.
                var none = Verifier.Verify(sb.P("ziel"), null);
                Assert.True(none.NoManifest);
                Backup(sb);
                var cancelled = Verifier.Verify(sb.P("ziel"), new Reporter { Cancel = true });
                Assert.True(cancelled.Aborted && cancelled.Cancelled);
                var cfg = new Config();
                // Neither the no-checklist result nor the cancelled result counts as a check, so
                // LastVerifyUtc stays null.
                cfg.RecordVerify(none, DateTime.UtcNow);
                cfg.RecordVerify(cancelled, DateTime.UtcNow);
                Assert.Null(cfg.LastVerifyUtc);
            }
        }

        [Fact]
        public void Restore_test_refuses_a_folder_in_a_source_and_takes_a_sample()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                var sources = new[] { sb.P("Daten") };
                // The fourth and fifth arguments choose sample mode and size. The seventh is a
                // free-space function, and 1024 bytes is too little below. Before any backup the
                // call returns only the no-checklist message.
                var empty = RestoreTester.Run(sb.P("ziel"), sb.Dir("test"), sources, false, 10, null, null, null, 1);
                Assert.Equal("Im Ziel gibt es noch keine gültige Prüfliste. Bitte zuerst eine Sicherung machen.", empty.Message);
                Backup(sb);
                // Daten/sub lies inside the source Daten, so writing test copies there is refused.
                var inSource = RestoreTester.Run(sb.P("ziel"), sb.P("Daten/sub"), sources, false, 10, null, null, null, 1);
                Assert.StartsWith("Der Testordner darf nicht in einem Quellordner liegen", inSource.Message);
                var noRoom = RestoreTester.Run(sb.P("ziel"), sb.P("test"), sources, false, 10, null, _ => 1024, null, 1);
                Assert.StartsWith("Zu wenig freier Platz für den Wiederherstellungstest", noRoom.Message);

                // Sample mode with a size of 1 selects exactly one file.
                var sample = RestoreTester.Run(sb.P("ziel"), sb.P("test"), sources, true, 1, null, null, null, 1);
                Assert.True(sample.AllOk);
                Assert.Equal(1, sample.Selected);
                // a.txt keeps its size with new content, and b.txt grows. The full run counts both
                // under Mismatch, so size and content differences share one counter.
                sb.Write("ziel/BackupWaechter/aktuell/Daten/a.txt", "EINS");
                sb.Write("ziel/BackupWaechter/aktuell/Daten/sub/b.txt", "zwei!");
                var all = RestoreTester.Run(sb.P("ziel"), sb.P("test"), sources, false, 10, null, null, null, 1);
                Assert.Equal(2, all.Mismatch);
            }
        }

        [Fact]
        public void Status_levels_follow_backup_check_failures_and_age()
        {
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            var c = new Config { Sources = { "/daten" }, Target = "/ziel" };
            // Sources and a target are set but no backup has run, which gives Warn rather than
            // None.
            Assert.Equal(StatusLevel.Warn, Status.Compute(c, now).Level);
            c.LastBackupUtc = c.LastVerifyUtc = now.AddHours(-1);
            c.LastVerifyOk = true;
            Assert.Equal(StatusLevel.Ok, Status.Compute(c, now).Level);
            // A change after the last check changes the text to say the latest state is not yet
            // checked.
            c.LastChangeUtc = now.AddMinutes(-30);
            Assert.Contains("noch nicht geprüft", Status.Compute(c, now).Text);
            c.LastChangeUtc = null;
            // A single failed file lowers the level to Bad.
            c.LastFailed = 1;
            Assert.Equal(StatusLevel.Bad, Status.Compute(c, now).Level);
            c.LastFailed = 0;
            // Seven days on, the backup is overdue and the level drops to Warn.
            var old = Status.Compute(c, now.AddDays(7));
            Assert.True(old.Overdue);
            Assert.Equal(StatusLevel.Warn, old.Level);
            // Settings with no sources or target have nothing to judge, so the level is None.
            Assert.Equal(StatusLevel.None, Status.Compute(new Config(), now).Level);
        }

        [Fact]
        public void Schedule_parses_input_and_knows_when_a_run_is_due()
        {
            // Units are required: 2h gives 120 minutes and 90m gives 90. A bare 4 is refused, and
            // so is 24h.
            Assert.True(Schedule.TryParseInterval("2h", out int m) && m == 120);
            Assert.True(Schedule.TryParseInterval("90m", out m) && m == 90);
            Assert.False(Schedule.TryParseInterval("24h", out _));
            Assert.False(Schedule.TryParseInterval("4", out _));
            // One-digit hours are padded, so 7:05 becomes 07:05. Hour 24 is out of range.
            Assert.True(Schedule.TryParseTime("7:05", out string t) && t == "07:05");
            Assert.False(Schedule.TryParseTime("24:00", out _));

            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Local);
            // The last attempt was 59.6 minutes ago, 24 seconds short of the 60-minute interval,
            // yet the run must count as due.
            var c = new Config { Mode = ScheduleMode.Interval, ScheduleMinutes = 60, LastAttemptUtc = now.AddMinutes(-59.6).ToUniversalTime() };
            Assert.True(Schedule.IsDue(c, now));
            c.LastAttemptUtc = now.AddMinutes(-50).ToUniversalTime();
            Assert.False(Schedule.IsDue(c, now));
            // Last attempt 11:10 plus 60 minutes gives 12:10 today.
            Assert.Equal("heute 12:10", Schedule.NextText(c, now));

            c.Mode = ScheduleMode.Daily;
            c.ScheduleTime = "07:30";
            // An attempt at 07:00 came before the 07:30 slot, so at noon the slot is still owed.
            // An attempt at 08:00 came after it, so the next run is tomorrow's 07:30.
            c.LastAttemptUtc = now.Date.AddHours(7).ToUniversalTime();
            Assert.True(Schedule.IsDue(c, now));
            c.LastAttemptUtc = now.Date.AddHours(8).ToUniversalTime();
            Assert.False(Schedule.IsDue(c, now));
            Assert.Equal("morgen 07:30", Schedule.NextText(c, now));
            c.Mode = ScheduleMode.Off;
            Assert.False(Schedule.IsDue(c, now));
        }

        [Fact]
        public void Settings_survive_save_and_load_and_bad_values_keep_defaults()
        {
            using (var sb = new Sandbox())
            {
                // The values test the file format: a source containing "=", a result spanning
                // lines, and non-default schedule and flag values.
                var c = new Config
                {
                    Sources = { "/a", "/b=c" }, Target = "/ziel", TargetId = "id", IntervalDays = 3, Mode = ScheduleMode.Daily,
                    ScheduleMinutes = 90, ScheduleTime = "06:15", AutoVerify = false, ReminderTask = true,
                    LastBackupUtc = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc), LastSkipped = 2, LastAttemptResult = "fehler:\r\nzwei",
                };
                c.Save(sb.Konfig);
                var l = Config.Load(sb.Konfig);
                Assert.Equal(new[] { "/a", "/b=c" }, l.Sources);
                Assert.Equal((3, ScheduleMode.Daily, 90, "06:15", false, true), (l.IntervalDays, l.Mode, l.ScheduleMinutes, l.ScheduleTime, l.AutoVerify, l.ReminderTask));
                Assert.Equal(c.LastBackupUtc, l.LastBackupUtc);
                // Carriage return and line feed each become a space, keeping the value on one
                // line.
                Assert.Equal("fehler:  zwei", l.LastAttemptResult);
                Assert.Equal(2, l.LastSkipped);

                // Out-of-range values fall back to defaults: 0 days becomes 7, 2 minutes becomes
                // 120, and 25:00 becomes 00:00.
                File.WriteAllText(sb.Konfig, "intervall_tage=0\nzeitplan_minuten=2\nzeitplan_uhrzeit=25:00\n");
                var d = Config.Load(sb.Konfig);
                Assert.Equal((7, 120, "00:00"), (d.IntervalDays, d.ScheduleMinutes, d.ScheduleTime));
            }
        }

        [Fact]
        public void A_skipped_file_gives_exit_1_and_a_warning_status()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // The ln command creates a symbolic link to a path that does not exist, so the
                // backup cannot read it and has to skip it.
                System.Diagnostics.Process.Start("ln", "-s " + sb.P("nirgends") + " " + sb.P("Daten/kaputt.lnk")).WaitForExit();
                var r = sb.Run("--sichern");
                Assert.Equal(1, r.Code);
                // The relative path is reported with a backslash separator.
                Assert.Contains("übersprungen: Daten\\kaputt.lnk", r.Out);
                var st = sb.Run("--status");
                // The status command also exits with 1 after a run that skipped a file.
                Assert.Equal(1, st.Code);
                Assert.Contains("1 Datei wurde übersprungen", st.Out);
            }
        }

        [Fact]
        public void Explicit_paths_without_konfig_leave_the_settings_alone()
        {
            using (var sb = new Sandbox())
            {
                sb.Write("Daten/a.txt", "eins");
                // Setup is not called, so no settings file exists. A backup with explicit source
                // and target succeeds without creating one.
                Assert.Equal(0, sb.Run("--sichern", "--quelle", sb.P("Daten"), "--ziel", sb.Dir("ziel")).Code);
                Assert.True(File.Exists(sb.P("ziel/BackupWaechter/aktuell/Daten/a.txt")));
                Assert.False(File.Exists(sb.Konfig));
                // Schedule commands given an explicit target exit with 2, even when --konfig is
                // also given. The settings file still does not appear.
                Assert.Equal(2, sb.Run("--zeitplan-intervall", "2h", "--ziel", sb.P("ziel")).Code);
                Assert.Equal(2, sb.Run("--geplant", "--ziel", sb.P("ziel"), "--konfig", sb.Konfig).Code);
                Assert.False(File.Exists(sb.Konfig));
            }
        }
    }
}
