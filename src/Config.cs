/*
 * Keeps the program's settings and the results of its last runs in a small UTF-8 text file of
 * key=value lines. Load reads it with retries and parses each known key separately, keeping
 * defaults for missing or invalid values. Save writes all keys to a temporary file and swaps it
 * in. RecordBackup and RecordVerify fold run results into the fields, and a caller must Save
 * afterwards to keep them. Times are held and written as UTC in round-trip format.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TorsaNia
{
    /// <summary>Festlegung des Erinnerungstakts.</summary>
    public enum ScheduleMode
    {
        /// <summary>
        /// Stored in the file as the words aus, intervall and taeglich, not as these numbers.
        /// </summary>
        Off = 0,
        Interval = 1,
        Daily = 2,
    }

    /// <summary>Gespeicherte Einstellungen des Programms (eine einfache ini-Datei).</summary>
    public sealed class Config
    {
        /// <summary>
        /// Written as one quelle line per folder in list order; Load skips empty values.
        /// </summary>
        public List<string> Sources = new List<string>();
        public string Target = "";
        public string TargetId = "";
        /// <summary>
        /// Load accepts only 1 to 365 and otherwise keeps 7.
        /// </summary>
        public int IntervalDays = 7;
        public ScheduleMode Mode = ScheduleMode.Off;
        /// <summary>
        /// Load takes a value only if Schedule.ValidMinutes accepts it.
        /// </summary>
        public int ScheduleMinutes = 120;
        /// <summary>
        /// Load stores the normalized form returned by Schedule.TryParseTime.
        /// </summary>
        public string ScheduleTime = "00:00";
        public bool AutoVerify = true;
        /// <summary>Die Erinnerungsaufgabe wurde vom Programm angelegt und soll auch so wieder verschwinden.</summary>
        public bool ReminderTask = false;

        // Ergebnisse des letzten Laufs
        public DateTime? LastBackupUtc;
        public DateTime? LastChangeUtc;
        public int LastSkipped = 0;
        public int LastFailed = 0;
        public DateTime? LastVerifyUtc;
        public bool LastVerifyOk = false;
        public DateTime? LastAttemptUtc;
        public string LastAttemptResult = "";
        public DateTime? LastSkipUtc;
        public string LastSkipReason = "";
        /// <summary>Die Datei war beim Laden vorhanden, konnte aber nicht gelesen werden.</summary>
        public bool LoadFailed = false;

        /// <summary>Übernimmt alle Werte aus einer anderen Konfiguration.</summary>
        public void CopyFrom(Config o)
        {
            // A new list is made so that later edits to one instance's sources leave the other
            // unchanged.
            Sources = new List<string>(o.Sources);
            Target = o.Target;
            TargetId = o.TargetId;
            IntervalDays = o.IntervalDays;
            Mode = o.Mode;
            ScheduleMinutes = o.ScheduleMinutes;
            ScheduleTime = o.ScheduleTime;
            AutoVerify = o.AutoVerify;
            ReminderTask = o.ReminderTask;
            LastBackupUtc = o.LastBackupUtc;
            LastChangeUtc = o.LastChangeUtc;
            LastSkipped = o.LastSkipped;
            LastFailed = o.LastFailed;
            LastVerifyUtc = o.LastVerifyUtc;
            LastVerifyOk = o.LastVerifyOk;
            LastAttemptUtc = o.LastAttemptUtc;
            LastAttemptResult = o.LastAttemptResult;
            LastSkipUtc = o.LastSkipUtc;
            LastSkipReason = o.LastSkipReason;
            LoadFailed = o.LoadFailed;
        }

        public static string DefaultPath
        {
            get
            {
                // A non-blank value of this environment variable replaces the default path under
                // the user's application data folder.
                string over = Environment.GetEnvironmentVariable("TORSANIA_KONFIG");
                if (!string.IsNullOrWhiteSpace(over)) return over;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TorsaNia", "konfig.txt");
            }
        }

        public static Config Load(string path)
        {
            var c = new Config();
            // Eine gleichzeitig speichernde Sicherung ist normal; darauf warten statt stillschweigend Standardwerte zu verwenden.
            string[] lines = null;
            // On IOException up to six reads are tried, with 60 ms between them.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // A missing file gives defaults with LoadFailed false, which tells a first
                    // start apart from an unreadable file.
                    if (!File.Exists(path)) return c;
                    lines = File.ReadAllLines(path, Encoding.UTF8);
                    break;
                }
                catch (IOException)
                {
                    // After the sixth failed read defaults come back with LoadFailed set; any
                    // other exception does the same at once.
                    if (attempt >= 5) { c.LoadFailed = true; return c; }
                    Thread.Sleep(60);
                }
                catch { c.LoadFailed = true; return c; }
            }
            foreach (string line in lines)
            {
                try
                {
                    // Split at the first '=', so values may contain '='. Lines with no '=' or
                    // starting with one are skipped, unknown keys are ignored, and for any
                    // repeated key except quelle the last line wins.
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                    switch (k)
                    {
                        case "quelle": if (v.Length > 0) c.Sources.Add(v); break;
                        case "ziel": c.Target = v; break;
                        case "ziel_id": c.TargetId = v; break;
                        case "intervall_tage":
                        {
                            int d;
                            // NumberStyles.None allows digits only, so a sign or spaces reject the
                            // value.
                            if (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out d) && d >= 1 && d <= 365) c.IntervalDays = d;
                            break;
                        }
                        // Any value other than intervall or taeglich turns scheduling off.
                        case "zeitplan_modus": c.Mode = v == "intervall" ? ScheduleMode.Interval : (v == "taeglich" ? ScheduleMode.Daily : ScheduleMode.Off); break;
                        case "zeitplan_minuten":
                        {
                            int m;
                            if (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out m) && Schedule.ValidMinutes(m)) c.ScheduleMinutes = m;
                            break;
                        }
                        case "zeitplan_uhrzeit":
                        {
                            string norm;
                            if (Schedule.TryParseTime(v, out norm)) c.ScheduleTime = norm;
                            break;
                        }
                        // Only the exact value "1" counts as true, here and for the other flags.
                        case "pruefen_nach_sicherung": c.AutoVerify = v == "1"; break;
                        case "erinnerungsaufgabe": c.ReminderTask = v == "1"; break;
                        case "letzte_sicherung": c.LastBackupUtc = ParseDt(v); break;
                        case "letzte_aenderung": c.LastChangeUtc = ParseDt(v); break;
                        // A value that fails to parse sets the count to 0, because TryParse writes
                        // 0 on failure.
                        case "uebersprungen": int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out c.LastSkipped); break;
                        case "fehlgeschlagen": int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out c.LastFailed); break;
                        case "letzte_pruefung": c.LastVerifyUtc = ParseDt(v); break;
                        case "pruefung_ok": c.LastVerifyOk = v == "1"; break;
                        case "letzter_versuch": c.LastAttemptUtc = ParseDt(v); break;
                        case "letzter_versuch_ergebnis": c.LastAttemptResult = v; break;
                        case "zeitplan_ausgelassen": c.LastSkipUtc = ParseDt(v); break;
                        case "zeitplan_ausgelassen_grund": c.LastSkipReason = v; break;
                    }
                }
                catch { /* eine kaputte Zeile setzt nur diese eine Einstellung zurück */ }
            }
            return c;
        }

        /// <summary>
        /// A value with Z or an offset keeps its instant; one without a zone is taken as local time
        /// and converted. An empty value gives null.
        /// </summary>
        private static DateTime? ParseDt(string v)
        {
            DateTime d;
            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
                return d.ToUniversalTime();
            return null;
        }

        /// <summary>
        /// Writes the UTC round-trip form ending in Z; null becomes empty, which ParseDt reads back
        /// as null.
        /// </summary>
        private static string Dt(DateTime? d) { return d.HasValue ? d.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : ""; }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            foreach (string s in Sources) sb.Append("quelle=" + s + "\r\n");
            sb.Append("ziel=" + Target + "\r\n");
            sb.Append("ziel_id=" + TargetId + "\r\n");
            sb.Append("intervall_tage=" + IntervalDays.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("zeitplan_modus=" + (Mode == ScheduleMode.Interval ? "intervall" : (Mode == ScheduleMode.Daily ? "taeglich" : "aus")) + "\r\n");
            sb.Append("zeitplan_minuten=" + ScheduleMinutes.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("zeitplan_uhrzeit=" + ScheduleTime + "\r\n");
            sb.Append("pruefen_nach_sicherung=" + (AutoVerify ? "1" : "0") + "\r\n");
            sb.Append("erinnerungsaufgabe=" + (ReminderTask ? "1" : "0") + "\r\n");
            sb.Append("letzte_sicherung=" + Dt(LastBackupUtc) + "\r\n");
            sb.Append("letzte_aenderung=" + Dt(LastChangeUtc) + "\r\n");
            sb.Append("uebersprungen=" + LastSkipped.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("fehlgeschlagen=" + LastFailed.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("letzte_pruefung=" + Dt(LastVerifyUtc) + "\r\n");
            sb.Append("pruefung_ok=" + (LastVerifyOk ? "1" : "0") + "\r\n");
            sb.Append("letzter_versuch=" + Dt(LastAttemptUtc) + "\r\n");
            // Line breaks become spaces so the free text stays on its key's line.
            sb.Append("letzter_versuch_ergebnis=" + (LastAttemptResult ?? "").Replace("\r", " ").Replace("\n", " ") + "\r\n");
            sb.Append("zeitplan_ausgelassen=" + Dt(LastSkipUtc) + "\r\n");
            sb.Append("zeitplan_ausgelassen_grund=" + (LastSkipReason ?? "").Replace("\r", " ").Replace("\n", " ") + "\r\n");

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The process id in the temporary name keeps two processes saving at once from writing
            // the same temporary file.
            string tmp = path + "." + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".neu";
            // Written without a byte order mark; Load's UTF-8 reader accepts the file either way.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            int replaceTry = 0;
            while (true)
            {
                try
                {
                    // Replaces an existing file or moves the new one into place. This is tried six
                    // times on IOException; after the last failure the temporary file is deleted
                    // and the exception passes to the caller.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    break;
                }
                catch (IOException)
                {
                    if (replaceTry >= 5) { Fs.TryDelete(tmp); throw; }
                    Thread.Sleep(60);
                }
                replaceTry++;
            }
        }

        /// <summary>Ergebnis eines Sicherungslaufs in diese Einstellungen aufnehmen.</summary>
        public void RecordBackup(RunResult r, DateTime nowUtc)
        {
            if (r.DryRun) return; // ein Probelauf wird nicht festgehalten
            LastAttemptUtc = nowUtc;
            // An aborted run records only the attempt time and reason; backup time, counts and
            // target id stay as they were.
            if (r.Aborted) { LastAttemptResult = "abgebrochen: " + r.AbortReason; return; }
            LastAttemptResult = r.Failed.Count == 0 ? "ok" : "fehler: " + r.Failed.Count + " Dateien fehlgeschlagen";
            // A run counts as a backup when nothing failed or at least one file was copied,
            // updated or unchanged. For example, 2 failures with 10 unchanged files still set
            // LastBackupUtc, while a run where every file failed does not.
            if (r.Failed.Count == 0 || r.Copied + r.Updated + r.Unchanged > 0)
            {
                LastBackupUtc = nowUtc;
                LastSkipUtc = null; LastSkipReason = "";
            }
            LastSkipped = r.Skipped.Count; LastFailed = r.Failed.Count;
            // An empty target id from the run keeps the stored one.
            if (!string.IsNullOrEmpty(r.TargetId)) TargetId = r.TargetId;
            // Marks a change when files were written or moved, the checksum list was written, or
            // files failed.
            if (r.Copied + r.Updated + r.MovedToVersions + r.Hashed > 0 || r.ManifestWritten || r.Failed.Count > 0)
                LastChangeUtc = nowUtc;
        }

        /// <summary>Ergebnis eines Prüflaufs aufnehmen.</summary>
        public void RecordVerify(VerifyResult v, DateTime nowUtc)
        {
            // A verify without a checksum list, or one that was aborted or cancelled, leaves the
            // previous result in place.
            if (v.NoManifest || v.Aborted) return;
            LastVerifyUtc = nowUtc;
            LastVerifyOk = v.AllOk;
        }
    }
}
