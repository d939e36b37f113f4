/*
 * Creates, replaces, queries and deletes Windows scheduled tasks for the current user by running
 * schtasks.exe. Create registers a plain daily task from command-line arguments. CreateSchedule
 * writes the XML from ScheduleXml to a temporary file and imports it, so the task carries the
 * repetition and settings written there. All variants go through RunSchtasks, which returns
 * success by exit code and passes the tool's combined output back as the message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace TorsaNia
{
    /// <summary>
    /// Legt die Windows-Aufgabe an. Muss ohne Administratorrechte gehen: Aufgaben, die der
    /// angemeldete Benutzer selbst nur für sich ausführt, dürfen ohne erhöhte Rechte angelegt
    /// werden.
    /// </summary>
    public static class ReminderTask
    {
        private static bool RunSchtasks(string args, out string output)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Output is decoded with the current culture's OEM code page, the encoding console
                // programs use on Windows.
                psi.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                psi.StandardErrorEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read to the end before waiting, and the message joins them
                    // trimmed. Any exception from starting or reading becomes false with the
                    // exception text.
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                    output = (o + " " + e).Trim();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                output = e.Message;
                return false;
            }
        }

        /// <summary>Entfernt Anführungszeichen und abschließende Backslashes, damit ein Wert sein
        /// Argument in der Befehlszeile nicht verlassen kann.</summary>
        private static string Arg(string v)
        {
            // Example: C:\App\ becomes C:\App, because a trailing backslash right before the
            // closing quote would escape that quote.
            return (v ?? "").Replace("\"", "").TrimEnd('\\');
        }

        public static bool Create(string exePath, string time, string taskName, out string message)
        {
            string hhmm;
            if (!Schedule.TryParseTime(time, out hhmm)) { message = "Ungültige Uhrzeit."; return false; }
            // The program path is wrapped in escaped quotes inside the quoted /TR value, so a path
            // with spaces stays one command, followed by the --erinnerung argument.
            string tr = "\\\"" + Arg(exePath) + "\\\" --erinnerung";
            // /SC DAILY uses the normalized HH:mm start time, and /F replaces an existing task of
            // the same name.
            string args = "/Create /TN \"" + Arg(taskName) + "\" /TR \"" + tr + "\" /SC DAILY /ST " + hhmm + " /F";
            return RunSchtasks(args, out message);
        }

        /// <summary>
        /// XML-Aufgabe für den Zeitplan. Intervall: TimeTrigger ab der nächsten vollen Minute mit
        /// Wiederholung im gewählten Abstand. Täglich: CalendarTrigger zur gewählten Uhrzeit, über den
        /// Tag stündlich wiederholt; ob gesichert wird, entscheidet die Fälligkeit.
        /// </summary>
        public static string ScheduleXml(string exePath, string extraArgs, ScheduleMode mode, int minutes, string time, DateTime nowLocal)
        {
            // Werte für XML maskieren.
            Func<string, string> x = (string v) => SecurityElement.Escape(v ?? "");

            string trigger;
            if (mode == ScheduleMode.Interval)
            {
                // Starts at the next whole minute, so at 14:37:42 the boundary is 14:38:00, then
                // repeats every chosen number of minutes without an end.
                DateTime start = new DateTime(nowLocal.Year, nowLocal.Month, nowLocal.Day, nowLocal.Hour, nowLocal.Minute, 0).AddMinutes(1);
                trigger = "<TimeTrigger><Repetition><Interval>PT" + minutes.ToString(CultureInfo.InvariantCulture) + "M</Interval>" +
                    "<StopAtDurationEnd>false</StopAtDurationEnd></Repetition>" +
                    "<StartBoundary>" + start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "</StartBoundary>" +
                    "<Enabled>true</Enabled></TimeTrigger>";
            }
            else
            {
                // Starts today at the given HH:mm, repeats hourly for a day and recurs daily; the
                // time must already be normalized, which CreateSchedule ensures.
                trigger = "<CalendarTrigger><Repetition><Interval>PT1H</Interval><Duration>P1D</Duration>" +
                    "<StopAtDurationEnd>false</StopAtDurationEnd></Repetition>" +
                    "<StartBoundary>" + nowLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T" + time + ":00</StartBoundary>" +
                    "<Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>";
            }

            // When the current user's SID cannot be read, the UserId element is left out and the
            // task is registered without it.
            string sid = "";
            try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch { }

            // --geplant kennzeichnet den Aufruf durch die Aufgabe.
            string cmdArgs = "--geplant" + (String.IsNullOrEmpty(extraArgs) ? "" : " " + extraArgs);

            // Text values pass through SecurityElement.Escape, so characters such as < or & in the
            // path or arguments do not break the XML.
            return
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                "<RegistrationInfo><Description>" + x("DW BackupWächter: automatische Sicherung nach Zeitplan") + "</Description></RegistrationInfo>" +
                "<Triggers>" + trigger + "</Triggers>" +
                // Feste UserId + InteractiveToken + LeastPrivilege = kein Passwort.
                "<Principals><Principal id=\"Author\">" + (sid.Length > 0 ? "<UserId>" + x(sid) + "</UserId>" : "") +
                "<LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>" +
                "<Settings>" +
                "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" + // nicht zweimal parallel
                "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
                "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" +
                "<AllowHardTerminate>true</AllowHardTerminate>" +
                "<StartWhenAvailable>true</StartWhenAvailable>" + // verpasste Auslösung nachholen: Fälligkeit entscheidet der Versuch
                "<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>" +
                "<AllowStartOnDemand>true</AllowStartOnDemand>" +
                "<Enabled>true</Enabled><Hidden>false</Hidden>" +
                "<ExecutionTimeLimit>PT24H</ExecutionTimeLimit>" +
                "<Priority>7</Priority>" +
                "</Settings>" +
                "<Actions Context=\"Author\"><Exec><Command>" + x(exePath) + "</Command><Arguments>" + x(cmdArgs) + "</Arguments></Exec></Actions>" +
                "</Task>";
        }

        /// <summary>Aufgabe nach Zeitplan anlegen bzw. ersetzen.</summary>
        public static bool CreateSchedule(string exePath, ScheduleMode mode, int minutes, string time, string taskName, out string message, string extraArgs = null)
        {
            if (mode == ScheduleMode.Off) { message = "Kein Zeitplan gewählt."; return false; }
            if (mode == ScheduleMode.Interval && !Schedule.ValidMinutes(minutes)) { message = "Ungültiges Intervall."; return false; }
            // In interval mode the time is passed on unchecked; ScheduleXml ignores it in that
            // branch.
            string hhmm = time;
            if (mode == ScheduleMode.Daily && !Schedule.TryParseTime(time, out hhmm)) { message = "Ungültige Uhrzeit."; return false; }

            // A unique file name in the temp folder keeps parallel calls apart, and the finally
            // block deletes the file whether the import succeeds or throws.
            string xmlPath = Path.Combine(Path.GetTempPath(), "dwbw-aufgabe-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Encoding.Unicode writes UTF-16, which matches the encoding named in the XML
                // declaration.
                File.WriteAllText(xmlPath, ScheduleXml(exePath, extraArgs, mode, minutes, hhmm, DateTime.Now), Encoding.Unicode);
                return RunSchtasks("/Create /TN \"" + Arg(taskName) + "\" /XML \"" + xmlPath + "\" /F", out message);
            }
            catch (Exception e) { message = e.Message; return false; }
            finally { Fs.TryDelete(xmlPath); }
        }

        public static bool Remove(string taskName, out string message)
        {
            return RunSchtasks("/Delete /TN \"" + Arg(taskName) + "\" /F", out message);
        }

        /// <summary>
        /// Any nonzero exit code, including a failure to start schtasks, is reported as the task
        /// not existing.
        /// </summary>
        public static bool Exists(string taskName)
        {
            string o;
            return RunSchtasks("/Query /TN \"" + Arg(taskName) + "\"", out o);
        }
    }
}
