/*
 * Turns a Config and the current UTC time into a StatusInfo with a level and a German status
 * sentence, without any UI. Compute returns early for an unconfigured setup and for a config with
 * no completed backup. Otherwise it appends findings one after another: backup age, verification,
 * skipped and failed files, a newer aborted attempt, the reminder interval and the schedule.
 * Findings only ever raise the level, so the result reflects the worst one.
 */
using System;
using System.Globalization;
using System.Text;

namespace TorsaNia
{
    /// <summary>Reine Berechnung des Statustextes (ohne UI, testbar).</summary>
    public static class Status
    {
        /// <summary>Altersangabe in deutscher Grobform ("vor 3 Tagen", "gerade eben").</summary>
        public static string AgeText(TimeSpan age)
        {
            // A backup time later than now, for example after a clock change, counts as zero age
            // and reads "gerade eben".
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalMinutes < 1) return "gerade eben";
            if (age.TotalMinutes < 60)
            {
                // Values are truncated, not rounded: 90 minutes reaches the hours branch as "vor 1
                // Stunde", and 47 hours reads "vor 1 Tag".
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
            StatusInfo st = new StatusInfo();
            st.Level = StatusLevel.None;
            // Without sources or a target there is nothing to judge, so the level stays None and
            // Overdue stays false.
            if (c.Sources.Count == 0 || String.IsNullOrWhiteSpace(c.Target))
            {
                st.Text = "Noch nicht eingerichtet. Wählen Sie Quellordner und ein Ziel, dann sichern Sie zum ersten Mal.";
                return st;
            }
            if (c.LastBackupUtc == null)
            {
                st.Level = StatusLevel.Warn;
                st.Overdue = true;
                st.Text = "Es wurde noch keine Sicherung gemacht. Klicken Sie auf 'Jetzt sichern'.";
                // A failed attempt result is appended with its "abgebrochen: " prefix removed, so
                // the reason reads as a plain clause.
                if (!String.IsNullOrEmpty(c.LastAttemptResult) && c.LastAttemptResult != "ok")
                    st.Text += " Der letzte Versuch war nicht erfolgreich: " + c.LastAttemptResult.Replace("abgebrochen: ", "");
                return st;
            }
            TimeSpan age = nowUtc - c.LastBackupUtc.Value;
            StringBuilder sb = new StringBuilder();
            sb.Append("Letzte Sicherung " + AgeText(age) + " (" +
                      c.LastBackupUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")) + ")");
            st.Level = StatusLevel.Ok;

            // A verification counts only if it is not older than the last recorded change; when no
            // change time exists, the last backup time is the reference. Example: backup Monday,
            // verify Tuesday and change Wednesday gives "noch nicht geprüft".
            DateTime changeRef = c.LastChangeUtc ?? c.LastBackupUtc.Value;

            if (c.LastVerifyUtc == null || c.LastVerifyUtc.Value < changeRef)
            {
                sb.Append(", noch nicht geprüft.");
                st.Level = StatusLevel.Warn;
            }
            else if (!c.LastVerifyOk)
            {
                sb.Append(". ACHTUNG: Bei der letzten Prüfung wurden Abweichungen gefunden. Bitte Protokoll ansehen und neu sichern.");
                st.Level = StatusLevel.Bad;
            }
            else sb.Append(", alle Dateien geprüft.");

            // Skipped files downgrade Ok to Warn but leave an existing Bad untouched, while failed
            // files below always force Bad.
            if (c.LastSkipped > 0)
            {
                sb.Append(" " + c.LastSkipped + (c.LastSkipped == 1 ? " Datei wurde" : " Dateien wurden") + " übersprungen (zum Beispiel gesperrt), siehe Protokoll.");
                if (st.Level == StatusLevel.Ok) st.Level = StatusLevel.Warn;
            }
            if (c.LastFailed > 0)
            {
                sb.Append(" " + c.LastFailed + (c.LastFailed == 1 ? " Datei konnte" : " Dateien konnten") + " nicht gesichert werden.");
                st.Level = StatusLevel.Bad;
            }

            // Only an attempt newer than the last successful backup, whose result starts with
            // "abgebrochen", is reported; the Substring drops the 13-character "abgebrochen: "
            // prefix.
            if (c.LastAttemptUtc != null && c.LastAttemptUtc.Value > c.LastBackupUtc.Value
                && c.LastAttemptResult.StartsWith("abgebrochen", StringComparison.Ordinal))
            {
                sb.Append(" Der letzte Sicherungsversuch " + AgeText(nowUtc - c.LastAttemptUtc.Value)
                          + " wurde abgebrochen: " + c.LastAttemptResult.Substring(Math.Min(c.LastAttemptResult.Length, 13)));
                st.Level = st.Level == StatusLevel.Bad ? StatusLevel.Bad : StatusLevel.Warn;
            }

            if (age.TotalDays >= c.IntervalDays)
            {
                sb.Append(" Die Sicherung ist überfällig (Erinnerung nach " + c.IntervalDays + (c.IntervalDays == 1 ? " Tag" : " Tagen") + ").");
                st.Overdue = true;
                if (st.Level == StatusLevel.Ok) st.Level = StatusLevel.Warn;
            }

            if (c.Mode != ScheduleMode.Off)
            {
                // A scheduled run counts as missed after twice the interval but at least 30
                // minutes, or after 48 hours in daily mode. ScheduleMinutes 60 gives 120 minutes
                // and ScheduleMinutes 10 gives 30.
                TimeSpan grace = c.Mode == ScheduleMode.Interval ? TimeSpan.FromMinutes(Math.Max(2 * c.ScheduleMinutes, 30)) : TimeSpan.FromHours(48);
                if (age > grace)
                {
                    // A skip reason is shown only when the skip happened after the last successful
                    // backup, so an older skip does not explain a newer gap.
                    bool hasSkip = c.LastSkipUtc != null && c.LastSkipUtc.Value > c.LastBackupUtc.Value && !String.IsNullOrEmpty(c.LastSkipReason);
                    sb.Append(" Die automatische Sicherung ist ausgeblieben"
                             + (hasSkip ? " (" + c.LastSkipReason + ", zuletzt " + AgeText(nowUtc - c.LastSkipUtc.Value) + ")" : "") + ".");
                    st.Overdue = true;
                    if (st.Level == StatusLevel.Ok) st.Level = StatusLevel.Warn;
                }
                sb.Append(" Zeitplan: " + Schedule.Describe(c) + ".");
            }

            st.Text = sb.ToString();
            return st;
        }
    }
}
