/*
 * Decides when an automatic run is due and formats schedule values, with the current time always
 * passed in rather than read. Interval mode measures from the last attempt, daily mode compares
 * the last attempt with the most recent daily slot, and Off never triggers. TryParseTime and
 * TryParseInterval turn user input into the normalized forms the rest of the code relies on.
 * NextDue and NextText build on IsDue for display.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorsaNia
{
    /// <summary>
    /// Zeitplan-Logik ohne Dateisystem- oder Zeituhr-Abhängigkeit (Zeiten werden hereingereicht),
    /// damit sie testbar ist. Die Fälligkeit hängt am LETZTEN VERSUCH, nicht an der letzten
    /// gelungenen Sicherung – sonst würde ein ewig abgebrochener Lauf dauernde Ausführungen auslösen.
    /// </summary>
    public static class Schedule
    {
        public const int MinMinutes = 5;
        public const int MaxMinutes = 1439;
        /// <summary>Toleranz: ein Lauf, der minimal vor dem errechneten Fälligkeitstermin ausgelöst wird
        /// (Planer-Jitter, gleiche Minute), soll nicht die ganze Periode überspringen.</summary>
        public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(30);
        /// <summary>Zukunftsverschiebung (z. B. durch Zeitumstellung), die wir noch als echten letzten
        /// Versuch gelten lassen. Alles darüber hinaus behandeln wir als kaputt → sofort fällig.</summary>
        private static readonly TimeSpan FutureSlack = TimeSpan.FromMinutes(5);

        public static bool ValidMinutes(int m) { return m >= MinMinutes && m <= MaxMinutes; }

        public static bool TryParseTime(string v, out string norm)
        {
            norm = null;
            // Accepts hours 0–23 with one or two digits and exactly two minute digits, so "7:05"
            // passes while "24:00" and "7:5" fail.
            Match m = Regex.Match((v ?? "").Trim(), @"^([01]?[0-9]|2[0-3]):([0-5][0-9])$");
            if (!m.Success) return false;
            // The hour is padded to two digits, giving "07:05" for "7:05"; LastDailySlot depends
            // on this fixed HH:mm layout when it takes substrings.
            norm = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture)
                   + ":" + m.Groups[2].Value;
            return true;
        }

        /// <summary>Akzeptiert freie Eingabe: "45", "90m", "2h", "1 Std". Rückgabe in Minuten.</summary>
        public static bool TryParseInterval(string v, out int minutes)
        {
            minutes = 0;
            // Input is lowercased first, so "1 Std" matches. A bare number means minutes, and at
            // most five digits keep the later multiplication by 60 within range.
            Match m = Regex.Match((v ?? "").Trim().ToLowerInvariant(), @"^([0-9]{1,5})\s*(m|min|h|std)?$");
            if (!m.Success) return false;
            long n = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            if (m.Groups[2].Value == "h" || m.Groups[2].Value == "std") n *= 60;
            // The range is checked after unit conversion: "2h" becomes 120 and passes, "24h"
            // becomes 1440 and fails, and "3" fails as below 5.
            if (n < MinMinutes || n > MaxMinutes) return false;
            minutes = (int)n;
            return true;
        }

        public static string IntervalText(int minutes)
        {
            if (minutes % 60 == 0)
            {
                int h = minutes / 60;
                return h + (h == 1 ? " Stunde" : " Stunden");
            }
            if (minutes > 60) return (minutes / 60) + " h " + (minutes % 60) + " min";
            return minutes + " Minuten";
        }

        public static string Describe(Config c)
        {
            switch (c.Mode)
            {
                case ScheduleMode.Interval: return "alle " + IntervalText(c.ScheduleMinutes);
                case ScheduleMode.Daily: return "täglich um " + c.ScheduleTime + " Uhr";
                default: return "aus";
            }
        }

        /// <summary>Letzter Versuch in Ortszeit; null falls nie versucht.</summary>
        private static DateTime? LastAttemptLocal(Config c)
        {
            if (c.LastAttemptUtc == null) return null;
            return c.LastAttemptUtc.Value.ToLocalTime();
        }

        /// <summary>Letzter Fälligkeitstermin (Slot) vor/gleich nowLocal.</summary>
        private static DateTime LastDailySlot(Config c, DateTime nowLocal)
        {
            string t;
            // An unparsable stored time falls back to midnight instead of throwing.
            if (!Schedule.TryParseTime(c.ScheduleTime, out t)) t = "00:00";
            DateTime slot = nowLocal.Date
                .AddHours(int.Parse(t.Substring(0, 2), CultureInfo.InvariantCulture))
                .AddMinutes(int.Parse(t.Substring(3, 2), CultureInfo.InvariantCulture));
            // If today's slot is still ahead, the last passed slot is yesterday's: with 07:30 and
            // now 06:00 it is yesterday 07:30.
            if (slot > nowLocal) slot = slot.AddDays(-1);
            return slot;
        }

        /// <summary>Fällig, wenn der letzte Versuch mindestens eine Periode her ist (plus Toleranz).</summary>
        public static bool IsDue(Config c, DateTime nowLocal)
        {
            if (c.Mode == ScheduleMode.Off) return false;
            if (c.LastAttemptUtc == null) return true;

            DateTime nowUtc = nowLocal.ToUniversalTime();
            DateTime last = c.LastAttemptUtc.Value;
            // A stored attempt more than five minutes in the future would otherwise block runs
            // until that time is reached.
            if (last - nowUtc > FutureSlack) return true; // Versuch aus der Zukunft: nicht blockieren

            // Example with 60 minutes: last attempt 10:00:00 and now 10:59:40 give 59:40, which is
            // at least 59:30, so the run is due.
            if (c.Mode == ScheduleMode.Interval)
                return (nowUtc - last) >= TimeSpan.FromMinutes(c.ScheduleMinutes) - Tolerance;

            DateTime lastSlot = LastDailySlot(c, nowLocal);
            // Daily mode is due when the last attempt precedes the latest slot; an attempt
            // yesterday at 08:00 against a slot of yesterday 07:30 stays not due until today
            // 07:30.
            return last.ToLocalTime() < lastSlot;
        }

        /// <summary>Nächster Fälligkeitstermin in Ortszeit; null wenn aus. Für die Statusanzeige.</summary>
        public static DateTime? NextDue(Config c, DateTime nowLocal)
        {
            if (c.Mode == ScheduleMode.Off) return null;
            if (IsDue(c, nowLocal)) return nowLocal;
            if (c.Mode == ScheduleMode.Interval)
            {
                // LastAttemptUtc cannot be null here, because IsDue returns true for a missing
                // attempt and the method has already returned.
                DateTime last = LastAttemptLocal(c).Value;
                return last.AddMinutes(c.ScheduleMinutes);
            }
            DateTime lastSlot = LastDailySlot(c, nowLocal);
            // Not being due in daily mode means the last slot is already covered, so the next one
            // is a day later.
            return lastSlot.AddDays(1);
        }

        public static string NextText(Config c, DateTime nowLocal)
        {
            DateTime? next = NextDue(c, nowLocal);
            if (next == null) return "kein Zeitplan";
            if (next.Value <= nowLocal) return "jetzt fällig";
            CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
            string day = next.Value.Date == nowLocal.Date ? "heute " :
                         next.Value.Date == nowLocal.Date.AddDays(1) ? "morgen " :
                         next.Value.ToString("dd.MM. ", de);
            return day + next.Value.ToString("HH:mm", de);
        }
    }
}
