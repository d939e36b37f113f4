/*
 * The window as a user meets it, under Xvfb: it opens with the saved settings, and a backup
 * started from "Jetzt sichern" lands in the target and is recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorsaNia;
using Xunit;

namespace TorsaNia.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Depth-first search that returns the root if it matches, otherwise the first match among
        /// its children in order, and null if nothing matches.
        /// </summary>
        private static Control Find(Control root, Func<Control, bool> match) =>
            match(root) ? root : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

        [Fact]
        public void Window_opens_with_the_saved_settings_and_backs_up_from_Jetzt_sichern()
        {
            using (var sb = new Sandbox())
            {
                sb.Setup();
                string banner = null, free = null;
                Config after = null;
                // WinForms needs an STA thread with its own message loop. Application.Run blocks
                // that thread until the form closes, and the results are read after Join.
                var ui = new Thread(() =>
                {
                    var form = new MainForm();
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    int ticks = 0;
                    form.Shown += (s, e) =>
                    {
                        // Banner and free-space text are read before the click, so they show the
                        // state from before any backup.
                        banner = Find(form, c => c is Label && c.AccessibleName == "Status der Sicherung").Text;
                        free = Find(form, c => c.Text.StartsWith("Ziel erreichbar", StringComparison.Ordinal))?.Text;
                        ((Button)Find(form, c => c is Button && c.Text == "Jetzt sichern")).PerformClick();
                        timer.Start();
                    };
                    timer.Tick += (s, e) =>
                    {
                        after = Config.Load(sb.Konfig);
                        // The timer reloads settings every 200 ms until a check is recorded, or
                        // stops after 150 ticks (about 30 seconds). Either way the form closes and
                        // the thread ends.
                        if ((after.LastVerifyUtc != null) || ++ticks > 150) { timer.Stop(); form.Close(); }
                    };
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // If the form is still open after 60 seconds, the test fails with this message
                // instead of hanging.
                Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "Fenster hat sich nicht beendet");

                Assert.StartsWith("Hinweis: Es wurde noch keine Sicherung gemacht", banner);
                Assert.Matches(@"Freier Platz: [0-9,]+ [KMGT]B", free);
                Assert.True(File.Exists(sb.P("ziel/BackupWaechter/aktuell/Daten/sub/b.txt")));
                Assert.NotNull(after.LastBackupUtc);
                Assert.True(after.LastVerifyOk);
            }
        }
    }
}
