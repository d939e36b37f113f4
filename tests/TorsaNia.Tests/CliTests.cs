/*
 * One test per command, through Cli.Run as the program calls it, on folders each test makes.
 */
using System;
using System.IO;
using System.Linq;
using TorsaNia;
using Xunit;

namespace TorsaNia.Tests
{
    /// <summary>
    /// Each test builds its own Sandbox and disposes it. The exit codes asserted are 0 for success
    /// or nothing to do, 1 for a state that needs attention (no backup, unreachable target,
    /// reminder due) and 2 for a usage error, a refused run or a failed check.
    /// </summary>
    public class CliTests
    {
        [Fact]
        public void Help_and_version_print_their_texts()
        {
            using (var sb = new Sandbox())
            {
                var help = sb.Run("--help");
                Assert.Equal(0, help.Code);
                Assert.Contains("--wiederherstellungstest [Ordner]", help.Out);
                var ver = sb.Run("--version");
                Assert.Equal(0, ver.Code);
                // The version line is AppInfo.Name and AppInfo.Version joined by a space, so this
                // literal must follow those constants.
                Assert.Equal("DW BackupWächter 1.1.1", ver.Out.Trim());
            }
        }

        [Fact]
        public void Unknown_option_and_missing_value_give_the_error_and_help_with_exit_2()
        {
            using (var sb = new Sandbox())
            {
                // An unknown option after a valid command still exits 2 and prints the error
                // followed by the usage text.
                var unknown = sb.Run("--sichern", "--schnell");
                Assert.Equal(2, unknown.Code);
                Assert.Contains("Unbekannte Option: --schnell", unknown.Out);
                Assert.Contains("Aufruf:", unknown.Out);
                // --ziel as the last argument has no value to take.
                var noValue = sb.Run("--sichern", "--ziel");
                Assert.Equal(2, noValue.Code);
                Assert.Contains("--ziel braucht einen Ordner", noValue.Out);
                Assert.Equal(2, sb.Run("--unsinn").Code);
            }
        }

        [Fact]
        public void Status_reports_level_and_whether_the_target_is_reachable()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // The folder named here is never created; the test expects exit 1 with both the
                // no-backup note and the unreachable target.
                var r = sb.Run("--status", "--ziel", sb.P("fehlt"));
                Assert.Equal(1, r.Code);
                Assert.Contains("Es wurde noch keine Sicherung gemacht", r.Out);
                Assert.Contains("NICHT erreichbar", r.Out);
            }
        }

        [Fact]
        public void Probelauf_lists_the_plan_and_leaves_the_target_alone()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // After Setup the source Daten is expected to hold a.txt with "eins" and sub\b.txt
                // with "zwei", hence 4 B in the plan line.
                var r = sb.Run("--probelauf");
                Assert.Equal(0, r.Code);
                Assert.Contains("neu: Daten\\sub\\b.txt (4 B)", r.Out);
                // A preview must not create even the BackupWaechter folder in the target.
                Assert.Empty(Directory.GetFileSystemEntries(sb.P("ziel")));
            }
        }

        [Fact]
        public void Sichern_copies_versions_and_records_with_verify()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                var first = sb.Run("--sichern");
                Assert.Equal(0, first.Code);
                Assert.Equal("zwei", sb.Read("ziel/BackupWaechter/aktuell/Daten/sub/b.txt"));
                Assert.Single(Directory.GetFiles(sb.P("ziel/BackupWaechter/pruefliste")));
                Assert.Single(Directory.GetFiles(sb.P("ziel/BackupWaechter/protokoll"), "sicherung_*"));
                // The run leaves the configuration with a passed verification and a non-empty
                // target id.
                var cfg = Config.Load(sb.Konfig);
                Assert.True(cfg.LastVerifyOk);
                Assert.NotEqual("", cfg.TargetId);

                sb.Write("Daten/a.txt", "eins, geändert");
                File.Delete(sb.P("Daten/sub/b.txt"));
                // On the second run a.txt has changed and sub\b.txt was deleted, so one file
                // counts as updated and b.txt disappears from aktuell.
                var second = sb.Run("--sichern");
                Assert.Equal(0, second.Code);
                Assert.Contains("1 aktualisiert", second.Out);
                Assert.Equal("eins, geändert", sb.Read("ziel/BackupWaechter/aktuell/Daten/a.txt"));
                Assert.False(File.Exists(sb.P("ziel/BackupWaechter/aktuell/Daten/sub/b.txt")));
                // Single expects exactly one run folder under versionen, since the first run
                // replaced nothing; both old contents keep their label\sub path inside it.
                string run = Directory.GetDirectories(sb.P("ziel/BackupWaechter/versionen")).Single();
                Assert.Equal("eins", File.ReadAllText(Path.Combine(run, "Daten", "a.txt")));
                Assert.Equal("zwei", File.ReadAllText(Path.Combine(run, "Daten", "sub", "b.txt")));

                // A file that became a folder goes to versions once; the folder stays, empty ones too.
                File.Delete(sb.P("Daten/a.txt"));
                // a.txt is now a folder, so the old file a.txt in aktuell is the only item moved
                // to versions, and the empty subfolder leer must still appear in aktuell.
                sb.Write("Daten/a.txt/c.txt", "drei");
                sb.Dir("Daten/a.txt/leer");
                Assert.Contains(", 1 in den Versionsordner verschoben", sb.Run("--sichern").Out);
                Assert.True(Directory.Exists(sb.P("ziel/BackupWaechter/aktuell/Daten/a.txt/leer")));
            }
        }

        [Fact]
        public void Genau_finds_a_change_of_same_size_and_time()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                sb.Run("--sichern");
                var t = File.GetLastWriteTimeUtc(sb.P("Daten/a.txt"));
                sb.Write("Daten/a.txt", "EINS");
                // "EINS" has the same four bytes as "eins", and restoring the old write time makes
                // size and time match, so a plain run reports 0 updated.
                File.SetLastWriteTimeUtc(sb.P("Daten/a.txt"), t);
                Assert.Contains("0 aktualisiert", sb.Run("--sichern").Out);
                // --genau also compares SHA-256, finds the difference and copies the new content.
                var r = sb.Run("--sichern", "--genau");
                Assert.Contains("Inhalt weicht ab (gleiche Größe und Zeit): Daten\\a.txt", r.Out);
                Assert.Equal("EINS", sb.Read("ziel/BackupWaechter/aktuell/Daten/a.txt"));
            }
        }

        [Fact]
        public void Sichern_to_another_target_asks_for_neues_ziel()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                sb.Run("--sichern");
                sb.Dir("ziel2");
                // ziel2 carries no id of the saved target, so without --neues-ziel the run exits 2
                // and creates nothing in ziel2.
                var r = sb.Run("--sichern", "--ziel", sb.P("ziel2"), "--konfig", sb.Konfig);
                Assert.Equal(2, r.Code);
                Assert.Contains("--neues-ziel", r.Out);
                Assert.False(Directory.Exists(sb.P("ziel2/BackupWaechter")));
                Assert.Equal(0, sb.Run("--sichern", "--ziel", sb.P("ziel2"), "--konfig", sb.Konfig, "--neues-ziel").Code);
                Assert.True(File.Exists(sb.P("ziel2/BackupWaechter/aktuell/Daten/a.txt")));
            }
        }

        [Fact]
        public void Pruefen_names_a_changed_file_and_records_the_result()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                sb.Run("--sichern");
                Assert.Equal(0, sb.Run("--pruefen").Code);
                // A check of another target is not recorded as the saved target's result.
                sb.Dir("ziel2");
                sb.Run("--sichern", "--ziel", sb.P("ziel2"));
                sb.Write("ziel2/BackupWaechter/aktuell/Daten/a.txt", "EINS");
                // A failing check of ziel2 with the saved configuration must leave the recorded
                // LastVerifyOk of the saved target untouched.
                Assert.Equal(2, sb.Run("--pruefen", "--ziel", sb.P("ziel2"), "--konfig", sb.Konfig).Code);
                Assert.True(Config.Load(sb.Konfig).LastVerifyOk);
                // Changing the copy in the saved target makes the next check fail with exit 2,
                // name the file and record LastVerifyOk as false.
                sb.Write("ziel/BackupWaechter/aktuell/Daten/a.txt", "EINS");
                var r = sb.Run("--pruefen");
                Assert.Equal(2, r.Code);
                Assert.Contains("Prüfsumme weicht ab (Inhalt beschädigt?): Daten\\a.txt", r.Out);
                Assert.False(Config.Load(sb.Konfig).LastVerifyOk);
            }
        }

        [Fact]
        public void Wiederherstellungstest_restores_into_a_test_folder_and_refuses_one_in_the_target()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                sb.Run("--sichern");
                // --alle restores every file of the backup into a Wiederherstellungstest_ folder
                // created under the given test folder.
                var r = sb.Run("--wiederherstellungstest", sb.Dir("test"), "--alle");
                Assert.Equal(0, r.Code);
                Assert.Contains("2 von 2 Dateien zurückgeholt", r.Out);
                string dir = Directory.GetDirectories(sb.P("test"), "Wiederherstellungstest_*").Single();
                Assert.Equal("zwei", File.ReadAllText(Path.Combine(dir, "Daten", "sub", "b.txt")));

                // A test folder inside the backup target is refused with exit 2.
                var inside = sb.Run("--wiederherstellungstest", sb.P("ziel/BackupWaechter"));
                Assert.Equal(2, inside.Code);
                Assert.Contains("darf nicht im Sicherungsziel liegen", inside.Out);
            }
        }

        [Fact]
        public void Erinnerung_text_reminds_only_when_overdue()
        {
            using (var sb = new Sandbox())
            {
                var c = sb.Setup();
                // With backup, change and verification all eight days back and a passed
                // verification, the reminder is due: exit 1 and text starting with ERINNERUNG.
                c.LastBackupUtc = c.LastChangeUtc = c.LastVerifyUtc = DateTime.UtcNow.AddDays(-8);
                c.LastVerifyOk = true;
                c.Save(sb.Konfig);
                var due = sb.Run("--erinnerung", "--text");
                Assert.Equal(1, due.Code);
                Assert.StartsWith("ERINNERUNG: ", due.Out);
                Assert.Contains("überfällig", due.Out);

                // The same dates one day back need no reminder and exit 0.
                c.LastBackupUtc = c.LastChangeUtc = c.LastVerifyUtc = DateTime.UtcNow.AddDays(-1);
                c.Save(sb.Konfig);
                var fine = sb.Run("--erinnerung", "--text");
                Assert.Equal(0, fine.Code);
                Assert.StartsWith("Keine Erinnerung nötig.", fine.Out);
            }
        }

        [Fact]
        public void Aufgabe_is_created_reported_and_removed()
        {
            using (var sb = new Sandbox())
            {
                // 24:00 is not a valid time and exits 2; 9:30 is accepted and written to the task
                // as the padded 09:30.
                Assert.Equal(2, sb.Run("--aufgabe-anlegen", "24:00").Code);
                Assert.Equal(0, sb.Run("--aufgabe-anlegen", "9:30").Code);
                Assert.Contains("09:30", sb.Read("aufgaben/TorsaNia-Erinnerung"));
                Assert.True(Config.Load(sb.Konfig).ReminderTask);
                Assert.Contains("ist angelegt", sb.Run("--aufgabe-status").Out);
                Assert.Equal(0, sb.Run("--aufgabe-entfernen").Code);
                Assert.Contains("keine Erinnerungsaufgabe", sb.Run("--aufgabe-status").Out);
                // Removing a task that no longer exists exits 2.
                Assert.Equal(2, sb.Run("--aufgabe-entfernen").Code);
            }
        }

        [Fact]
        public void Zeitplan_is_created_from_xml_saved_shown_and_removed()
        {
            using (var sb = new Sandbox())
            {
                // An interval without a unit is rejected; 2h becomes PT120M in the task XML, which
                // is read as UTF-16.
                Assert.Equal(2, sb.Run("--zeitplan-intervall", "3").Code);
                Assert.Equal(0, sb.Run("--zeitplan-intervall", "2h").Code);
                Assert.Contains("<Interval>PT120M</Interval>", File.ReadAllText(sb.P("aufgaben/TorsaNia-Zeitplan"), System.Text.Encoding.Unicode));
                var st = sb.Run("--zeitplan-status").Out;
                Assert.Contains("alle 2 Stunden", st);
                Assert.Contains("Windows-Aufgabe: angelegt", st);

                // 7:5 is rejected and 7:05 accepted; switching to daily keeps ScheduleMinutes at
                // 120 from the interval command.
                Assert.Equal(2, sb.Run("--zeitplan-taeglich", "7:5").Code);
                Assert.Equal(0, sb.Run("--zeitplan-taeglich", "7:05").Code);
                var c = Config.Load(sb.Konfig);
                Assert.Equal(ScheduleMode.Daily, c.Mode);
                Assert.Equal("07:05", c.ScheduleTime);
                Assert.Equal(120, c.ScheduleMinutes);

                Assert.Equal(0, sb.Run("--zeitplan-entfernen").Code);
                // Removing the schedule sets Mode to Off and takes the Windows task away.
                Assert.Equal(ScheduleMode.Off, Config.Load(sb.Konfig).Mode);
                Assert.Contains("Windows-Aufgabe: nicht angelegt", sb.Run("--zeitplan-status").Out);
            }
        }

        [Fact]
        public void Geplant_runs_only_when_due_or_forced_and_records_a_missing_target()
        {
            using (var sb = new Sandbox())
            {
                var c = sb.Setup();
                // The configuration from Setup has no schedule, so --geplant does nothing.
                Assert.Contains("Kein Zeitplan eingerichtet", sb.Run("--geplant").Out);

                c.Mode = ScheduleMode.Interval;
                // An attempt just now makes the interval not yet due, so --geplant exits 0 without
                // running.
                c.LastAttemptUtc = DateTime.UtcNow;
                c.Save(sb.Konfig);
                var notDue = sb.Run("--geplant");
                Assert.Equal(0, notDue.Code);
                Assert.Contains("Noch nicht fällig", notDue.Out);

                // --jetzt runs despite that, copies both source files and records a passed
                // verification.
                var forced = sb.Run("--geplant", "--jetzt");
                Assert.Equal(0, forced.Code);
                Assert.Contains("Sicherung fertig: 2 neu", forced.Out);
                Assert.True(Config.Load(sb.Konfig).LastVerifyOk);

                // With the target moved away, the forced run exits 1 and stores the skip reason in
                // the configuration.
                Directory.Move(sb.P("ziel"), sb.P("ziel-weg"));
                var missing = sb.Run("--geplant", "--jetzt");
                Assert.Equal(1, missing.Code);
                Assert.Equal("Ziel nicht erreichbar", Config.Load(sb.Konfig).LastSkipReason);
            }
        }

        [Fact]
        public void A_second_run_while_the_lock_is_held_is_refused()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                // While the test holds RunLock, the CLI run in the same process is refused with
                // exit 2; once the lock is disposed it is released and the same command succeeds.
                using (RunLock.TryAcquire())
                {
                    var r = sb.Run("--sichern");
                    Assert.Equal(2, r.Code);
                    Assert.Contains("Es läuft bereits eine Sicherung oder Prüfung", r.Out);
                }
                Assert.Equal(0, sb.Run("--sichern").Code);
            }
        }
    }
}
