using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorsaNia
{
    // Einstellungen und Erinnerungsstand, gespeichert in %AppData%\TorsaNia\konfig.txt. Eigene,
    // einfache zeilenweise Werte.
    public sealed class Config
    {
        public readonly List<string> Sources = new List<string>();
        public string Target = "";
        public string TargetId = "";
        public int IntervalDays = 7;
        public bool AutoVerify = true;
        public bool ReminderTask;
        // Stand
        public DateTime? LastBackupUtc;
        public DateTime? LastChangeUtc;
        public int LastSkipped;
        public int LastFailed;
        public DateTime? LastVerifyUtc;
        public bool LastVerifyOk;
        public DateTime? LastAttemptUtc;
        public string LastAttemptResult = "";

        public static string DefaultPath
        {
            get
            {
                string ov = Environment.GetEnvironmentVariable("TORSANIA_KONFIG");
                if (!string.IsNullOrWhiteSpace(ov)) return ov;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TorsaNia", "konfig.txt");
            }
        }

        public static Config Load(string path)
        {
            var c = new Config();
            try
            {
                if (!File.Exists(path)) return c;
                foreach (var line in File.ReadAllLines(path, UTF8Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i), v = line.Substring(i + 1);
                    switch (k)
                    {
                        case "quelle":
                            if (v.Length > 0) c.Sources.Add(v);
                            break;
                        case "ziel": c.Target = v; break;
                        case "ziel_id": c.TargetId = v; break;
                        case "intervall_tage":
                            int n;
                            if (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= 365)
                                c.IntervalDays = n;
                            break;
                        case "pruefen_nach_sicherung": c.AutoVerify = (v == "1"); break;
                        case "erinnerungsaufgabe": c.ReminderTask = (v == "1"); break;
                        case "letzte_sicherung": c.LastBackupUtc = ParseDt(v); break;
                        case "letzte_aenderung": c.LastChangeUtc = ParseDt(v); break;
                        case "uebersprungen": int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out c.LastSkipped); break;
                        case "fehlgeschlagen": int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out c.LastFailed); break;
                        case "letzte_pruefung": c.LastVerifyUtc = ParseDt(v); break;
                        case "pruefung_ok": c.LastVerifyOk = (v == "1"); break;
                        case "letzter_versuch": c.LastAttemptUtc = ParseDt(v); break;
                        case "letzter_versuch_ergebnis": c.LastAttemptResult = v; break;
                    }
                }
            }
            catch { }
            return c;
        }

        private static DateTime? ParseDt(string v)
        {
            DateTime d;
            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return d.ToUniversalTime();
            return null;
        }
        private static string Dt(DateTime? d) { return d.HasValue ? d.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : ""; }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var s in Sources) sb.Append("quelle=" + s + "\r\n");
            sb.Append("ziel=" + Target + "\r\n");
            sb.Append("ziel_id=" + TargetId + "\r\n");
            sb.Append("intervall_tage=" + IntervalDays.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("pruefen_nach_sicherung=" + (AutoVerify ? "1" : "0") + "\r\n");
            sb.Append("erinnerungsaufgabe=" + (ReminderTask ? "1" : "0") + "\r\n");
            sb.Append("letzte_sicherung=" + Dt(LastBackupUtc) + "\r\n");
            sb.Append("letzte_aenderung=" + Dt(LastChangeUtc) + "\r\n");
            sb.Append("uebersprungen=" + LastSkipped.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("fehlgeschlagen=" + LastFailed.ToString(CultureInfo.InvariantCulture) + "\r\n");
            sb.Append("letzte_pruefung=" + Dt(LastVerifyUtc) + "\r\n");
            sb.Append("pruefung_ok=" + (LastVerifyOk ? "1" : "0") + "\r\n");
            sb.Append("letzter_versuch=" + Dt(LastAttemptUtc) + "\r\n");
            sb.Append("letzter_versuch_ergebnis=" + (LastAttemptResult ?? "").Replace("\r", " ").Replace("\n", " ") + "\r\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".neu";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // Stand nach einem Sicherungslauf merken. Ein Probelauf ändert nichts.
        public void RecordBackup(RunResult r, DateTime nowUtc)
        {
            if (r.DryRun) return;
            LastAttemptUtc = nowUtc;
            if (r.Aborted)
            {
                LastAttemptResult = "abgebrochen: " + r.AbortReason;
                return;
            }
            LastAttemptResult = (r.Failed.Count == 0) ? "ok" : "fehler: " + r.Failed.Count + " Dateien fehlgeschlagen";
            if (r.Failed.Count == 0 || (r.Copied + r.Updated + r.Unchanged) > 0) LastBackupUtc = nowUtc;
            LastSkipped = r.Skipped.Count;
            LastFailed = r.Failed.Count;
            if (!string.IsNullOrEmpty(r.TargetId)) TargetId = r.TargetId;
            if (r.Copied + r.Updated + r.MovedToVersions + r.Hashed > 0 || r.ManifestWritten || r.Failed.Count > 0)
                LastChangeUtc = nowUtc;
        }

        public void RecordVerify(VerifyResult v, DateTime nowUtc)
        {
            if (v.NoManifest || v.Aborted) return;
            LastVerifyUtc = nowUtc;
            LastVerifyOk = v.AllOk;
        }
    }

    // Wann soll die Sicherung wieder dran sein? Reine Darstellung, kein Schreibzugriff.
    public sealed class StatusInfo
    {
        public string Text;
        public StatusLevel Level;
        public bool Overdue;
    }

    public static class Status
    {
        public static string AgeText(TimeSpan age)
        {
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalMinutes < 1) return "gerade eben";
            if (age.TotalMinutes < 60)
            {
                int m = (int)age.TotalMinutes;
                return "vor " + m + (m == 1 ? " Minute" : " Minuten");
            }
            if (age.TotalHours < 24)
            {
                int h = (int)age.TotalHours;
                return "vor " + h + (h == 1 ? " Stunde" : " Stunden");
            }
            int d = (int)age.TotalDays;
            return "vor " + d + (d == 1 ? " Tag" : " Tagen");
        }

        public static StatusInfo Compute(Config c, DateTime nowUtc)
        {
            var s = new StatusInfo { Level = StatusLevel.None };
            if (c.Sources.Count == 0 || string.IsNullOrWhiteSpace(c.Target))
            {
                s.Text = "Noch nicht eingerichtet. Wählen Sie Quellordner und ein Ziel, dann sichern Sie zum ersten Mal.";
                return s;
            }
            if (c.LastBackupUtc == null)
            {
                s.Level = StatusLevel.Warn; s.Overdue = true;
                s.Text = "Es wurde noch keine Sicherung gemacht. Klicken Sie auf 'Jetzt sichern'.";
                if (!string.IsNullOrEmpty(c.LastAttemptResult) && c.LastAttemptResult != "ok")
                    s.Text += " Der letzte Versuch war nicht erfolgreich: " + c.LastAttemptResult.Replace("abgebrochen: ", "");
                return s;
            }

            TimeSpan age = nowUtc - c.LastBackupUtc.Value;
            var txt = new StringBuilder();
            txt.Append("Letzte Sicherung " + AgeText(age) + " (" + c.LastBackupUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")) + ")");
            s.Level = StatusLevel.Ok;

            DateTime lastChange = c.LastChangeUtc ?? c.LastBackupUtc.Value;
            if (c.LastVerifyUtc == null || c.LastVerifyUtc.Value < lastChange)
            {
                txt.Append(", noch nicht geprüft.");
                if (s.Level == StatusLevel.Ok) s.Level = StatusLevel.Warn;
            }
            else if (!c.LastVerifyOk)
            {
                txt.Append(". ACHTUNG: Bei der letzten Prüfung wurden Abweichungen gefunden. Bitte Protokoll ansehen und neu sichern.");
                s.Level = StatusLevel.Bad;
            }
            else txt.Append(", alle Dateien geprüft.");

            if (c.LastSkipped > 0)
            {
                txt.Append(" " + c.LastSkipped + (c.LastSkipped == 1 ? " Datei wurde" : " Dateien wurden") + " übersprungen (zum Beispiel gesperrt), siehe Protokoll.");
                if (s.Level == StatusLevel.Ok) s.Level = StatusLevel.Warn;
            }
            if (c.LastFailed > 0)
            {
                txt.Append(" " + c.LastFailed + (c.LastFailed == 1 ? " Datei konnte" : " Dateien konnten") + " nicht gesichert werden.");
                s.Level = StatusLevel.Bad;
            }
            if (c.LastAttemptUtc != null && c.LastAttemptUtc.Value > c.LastBackupUtc.Value && c.LastAttemptResult.StartsWith("abgebrochen", StringComparison.Ordinal))
            {
                txt.Append(" Der letzte Sicherungsversuch " + AgeText(nowUtc - c.LastAttemptUtc.Value) + " wurde abgebrochen: " + c.LastAttemptResult.Substring(Math.Min(c.LastAttemptResult.Length, 13)));
                s.Level = (s.Level == StatusLevel.Bad) ? StatusLevel.Bad : StatusLevel.Warn;
            }

            if (age.TotalDays >= c.IntervalDays)
            {
                txt.Append(" Die Sicherung ist überfällig (Erinnerung nach " + c.IntervalDays + (c.IntervalDays == 1 ? " Tag" : " Tagen") + ").");
                s.Overdue = true;
                if (s.Level == StatusLevel.Ok) s.Level = StatusLevel.Warn;
            }
            s.Text = txt.ToString();
            return s;
        }
    }

    // Geplante-Aufgabe-Helfer für die Sicherungserinnerung (schtasks.exe).
    public static class ReminderTask
    {
        private static bool RunSchtasks(string args, out string output)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe", args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                    StandardErrorEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                    output = (o + " " + e).Trim();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex) { output = ex.Message; return false; }
        }

        public static bool Create(string exePath, string time, string taskName, out string message)
        {
            string tr = "\\\"" + exePath + "\\\" --erinnerung";
            string args = "/Create /TN \"" + taskName + "\" /TR \"" + tr + "\" /SC DAILY /ST " + time + " /F";
            return RunSchtasks(args, out message);
        }

        public static bool Remove(string taskName, out string message)
        {
            return RunSchtasks("/Delete /TN \"" + taskName + "\" /F", out message);
        }

        public static bool Exists(string taskName)
        {
            string o;
            return RunSchtasks("/Query /TN \"" + taskName + "\"", out o);
        }
    }
}
