/*
 * Builds the main window, where the user picks source folders, a target and options, and then
 * starts a backup, a verification or a restore test on a worker thread. Settings are read from the
 * config file when the window is first shown. After that, most control changes write them back,
 * and the loading flag holds back those writes while the controls are first filled. Each run
 * copies its inputs on the UI thread, disables the editing controls through SetBusy and gives a
 * new Reporter to the worker. Log lines and progress come back through BeginInvoke, and the
 * continuation stores results in the config and refreshes the status banner, the free-space line
 * and the reminder button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorsaNia
{
    /// <summary>
    /// Main window. The backup runs off the UI thread and reports back through BeginInvoke.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Settings object shared by all handlers. It is null until LoadAll runs on Shown, which is
        /// why RefreshTaskButton checks it before use.
        /// </summary>
        private Config cfg;
        /// <summary>
        /// Path used both by Config.Load in LoadAll and by every Save in SaveConfig; it is fixed
        /// when the form is created.
        /// </summary>
        private readonly string cfgPath = Config.DefaultPath;
        /// <summary>
        /// Reporter of the most recent run. The cancel button and FormClosing set its Cancel flag.
        /// Each run also keeps its own local copy, so replacing this field for a new run never
        /// changes the reporter an older worker writes to.
        /// </summary>
        private Reporter rep;
        /// <summary>
        /// True while a worker runs, and changed only through SetBusy. Every Start method returns
        /// at once while it is set, so a second click or an Enter press cannot start a parallel
        /// run.
        /// </summary>
        private bool busy;
        /// <summary>
        /// While true, SaveConfig, SaveOptions and TargetChanged return at once. The change events
        /// fired while LoadAll fills the controls therefore cannot write half-loaded values back to
        /// the file.
        /// </summary>
        private bool loading;

        private readonly Panel banner = new Panel();
        private readonly Label bannerText = new Label();
        private readonly ListBox lstSources = new ListBox();
        private readonly TextBox txtTarget = new TextBox();
        private readonly Label lblFree = new Label();
        private readonly CheckBox chkExact = new CheckBox();
        private readonly CheckBox chkVerify = new CheckBox();
        private readonly NumericUpDown numDays = new NumericUpDown();
        private readonly Button btnAdd = new Button(), btnRemove = new Button(), btnTarget = new Button();
        private readonly Button btnPreview = new Button(), btnBackup = new Button(), btnVerify = new Button(), btnRestore = new Button();
        private readonly Button btnCancel = new Button(), btnTask = new Button(), btnOpenTarget = new Button(), btnOpenLogs = new Button(), btnHelp = new Button();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label lblProgress = new Label();
        private readonly TextBox log = new TextBox();
        /// <summary>
        /// Measures time since the last progress update that reached the UI. The Progress callback
        /// from NewReporter uses it to throttle updates and restarts it on each update it lets
        /// through. One stopwatch serves all runs.
        /// </summary>
        private readonly Stopwatch progressWatch = Stopwatch.StartNew();

        public MainForm()
        {
            Text = AppInfo.Name + " " + AppInfo.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(860, 700);
            this.Size = new Size(980, 780);
            StartPosition = FormStartPosition.CenterScreen;
            // Uses the icon associated with the running executable for the title bar. If
            // extraction fails, the exception is swallowed and the default icon stays.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // One column with seven rows. AutoSize rows take the height of their content, and the
            // two Percent rows split the remaining height 28:72 between the source list and the
            // log, so enlarging the window mostly grows the log.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(10), BackColor = Theme.Bg };
            // Theme draws the background each time the grid paints.
            root.Paint += (s, e) => Theme.PaintGradientBackground(root, e);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // banner
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 28f));       // sources
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // target
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // options
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // buttons
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // progress
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 72f));       // log

            // ------------------------------------------------------------------ banner
            this.banner.Dock = DockStyle.Fill;
            // Inner padding keeps the status text off the tinted edge that RefreshStatus colors.
            this.banner.Padding = new Padding(12, 10, 12, 10);
            this.banner.AutoSize = true;
            this.banner.Margin = new Padding(0, 0, 0, 8);
            this.bannerText.Dock = DockStyle.Fill;
            this.bannerText.AutoSize = true;
            this.bannerText.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            // An empty MaximumSize is only the starting state. WrapBanner soon sets a width limit,
            // which makes the auto-sized label wrap long status text instead of growing past the
            // window.
            this.bannerText.MaximumSize = Size.Empty;
            this.banner.Controls.Add(this.bannerText);
            // The panel and the label get the same accessible name, so the status is announced
            // whichever of them a screen reader lands on.
            this.banner.AccessibleName = "Status der Sicherung";
            this.bannerText.AccessibleName = "Status der Sicherung";
            root.Controls.Add(this.banner, 0, 0);

            // ------------------------------------------------------------------ sources
            var grpSrc = new GroupBox { Text = "Quellordner (werden nur gelesen)", Dock = DockStyle.Fill, Padding = new Padding(8) };
            lstSources.Dock = DockStyle.Fill;
            // With IntegralHeight left on, the list would shrink to a whole number of item heights
            // and leave a gap at the bottom of its docked area.
            lstSources.IntegralHeight = false;
            lstSources.AccessibleName = "Quellordner";
            lstSources.HorizontalScrollbar = true;
            // Fixed-width column of source buttons, stacked top to bottom and never wrapped.
            var srcButtons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, Width = 170, WrapContents = false };
            Setup(btnAdd, "Ordner hinzufügen …", (s, e) => AddSource());
            Setup(btnRemove, "Ausgewählten entfernen", (s, e) => RemoveSource());
            srcButtons.Controls.Add(btnAdd);
            srcButtons.Controls.Add(btnRemove);
            // The Fill list is added before the Right-docked button column. WinForms docks the
            // control added last first, so the buttons take their strip and the list fills what is
            // left instead of lying under them.
            grpSrc.Controls.Add(lstSources);
            grpSrc.Controls.Add(srcButtons);
            root.Controls.Add(grpSrc, 0, 1);

            // ------------------------------------------------------------------ target
            var grpTgt = new GroupBox
            {
                Text = "Ziel (USB-Stick, Platte oder Netzlaufwerk)",
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(8),
                Margin = new Padding(3, 8, 3, 3),
            };
            // Row one holds the path box, which gets all spare width through the 100 percent
            // column, and the browse button, sized to its text. Row two holds the free-space line,
            // which spans all three columns.
            var tgtGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                RowCount = 2,
                AutoSize = true,
            };
            tgtGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tgtGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tgtGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            txtTarget.Dock = DockStyle.Fill;
            txtTarget.AccessibleName = "Zielordner";
            // The target is taken over only when the box loses focus or on Enter, not on each
            // keystroke. Saving and the free-space lookup therefore run once per edit rather than
            // for every typed letter.
            txtTarget.Leave += (s, e) => TargetChanged();
            // SuppressKeyPress keeps the Enter key from also reaching the text box as a key press
            // after TargetChanged has handled it.
            txtTarget.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { TargetChanged(); e.SuppressKeyPress = true; } };
            Setup(btnTarget, "Ziel wählen …", (s, e) => ChooseTarget());
            lblFree.AutoSize = true;
            lblFree.Padding = new Padding(0, 4, 0, 0);
            tgtGrid.Controls.Add(txtTarget, 0, 0);
            tgtGrid.Controls.Add(btnTarget, 1, 0);
            tgtGrid.Controls.Add(lblFree, 0, 1);
            tgtGrid.SetColumnSpan(lblFree, 3);
            grpTgt.Controls.Add(tgtGrid);
            root.Controls.Add(grpTgt, 0, 2);

            // ------------------------------------------------------------------ options
            var opts = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            chkExact.Text = "Genau vergleichen (Prüfsummen, langsamer)";
            chkExact.AutoSize = true;
            // This box also triggers a save and a status refresh, but SaveConfig stores nothing
            // for it and LoadAll always resets it to unchecked, so the setting lasts only until
            // the next load.
            chkExact.CheckedChanged += (s, e) => SaveOptions();
            var infoExact = new Label { Text = "ⓘ prüft Dateiinhalte, dauert länger", AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(0, 5, 12, 0) };
            chkVerify.Text = "Nach dem Sichern prüfen";
            chkVerify.AutoSize = true;
            chkVerify.CheckedChanged += (s, e) => SaveOptions();
            var lblDays = new Label { Text = "Erinnern nach", AutoSize = true, Padding = new Padding(0, 5, 0, 0), Margin = new Padding(12, 0, 0, 0) };
            // Range 1 to 365 days with a default of 7. LoadAll clamps the stored value into this
            // range before assigning it.
            numDays.Minimum = 1;
            numDays.Maximum = 365;
            numDays.Value = 7;
            numDays.Width = 56;
            numDays.AccessibleName = "Erinnern nach Tagen";
            // Each change saves at once. While LoadAll fills the control, the loading flag
            // suppresses the save.
            numDays.ValueChanged += (s, e) => SaveOptions();
            var lblDays2 = new Label { Text = "Tagen", AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
            opts.Controls.AddRange(new Control[] { chkExact, infoExact, chkVerify, lblDays, numDays, lblDays2 });
            root.Controls.Add(opts, 0, 3);

            // ------------------------------------------------------------------ buttons
            var acts = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 0) };
            // Preview and backup both go through StartBackup. With dry set to true, the result is
            // only listed and is not recorded in the config.
            Setup(btnPreview, "Vorschau", (s, e) => StartBackup(dry: true));
            Setup(btnBackup, "Jetzt sichern", (s, e) => StartBackup(dry: false));
            Setup(btnVerify, "Sicherung prüfen", (s, e) => StartVerify());
            Setup(btnRestore, "Wiederherstellungstest …", (s, e) => StartRestore());
            var infoRestore = new Label { Text = "ⓘ liest viele Dateien, dauert länger", AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(0, 8, 8, 0) };
            Setup(btnCancel, "Abbrechen", (s, e) =>
            {
                // Sets the cancel flag on the current Reporter and updates the label, nothing
                // more. Stopping is left to the running work, and the buttons come back only when
                // the run's continuation calls SetBusy(false). rep is null before the first run,
                // hence the check.
                if (rep != null) { rep.Cancel = true; lblProgress.Text = "Abbruch angefordert, einen Moment …"; }
            });
            // Becomes enabled only between SetBusy(true) and SetBusy(false).
            btnCancel.Enabled = false;
            acts.Controls.AddRange(new Control[] { btnPreview, btnBackup, btnVerify, btnRestore, infoRestore, btnCancel });
            var acts2 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 0) };
            // RefreshTaskButton replaces this caption and style depending on whether the scheduled
            // task exists.
            Setup(btnTask, "Tägliche Erinnerung einrichten …", (s, e) => ToggleTask());
            // Opens whatever path is in the box right now, whether or not it has been committed.
            Setup(btnOpenTarget, "Ziel öffnen", (s, e) => OpenFolder(txtTarget.Text));
            Setup(btnOpenLogs, "Protokolle öffnen", (s, e) => OpenLogs());
            Setup(btnHelp, "Hilfe", (s, e) => ShowText("Hilfe - DW BackupWächter", Texts.Usage));
            acts2.Controls.AddRange(new Control[] { btnTask, btnOpenTarget, btnOpenLogs, btnHelp });
            // Stacks the two button rows vertically; each row wraps its own buttons when the
            // window gets narrow.
            var actsStack = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            actsStack.Controls.Add(acts);
            actsStack.Controls.Add(acts2);
            root.Controls.Add(actsStack, 0, 4);

            // ------------------------------------------------------------------ progress
            var progBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
            bar.Dock = DockStyle.Fill;
            bar.Height = 18;
            bar.AccessibleName = "Fortschritt";
            lblProgress.AutoSize = true;
            lblProgress.Text = "Bereit.";
            progBar.Controls.Add(bar, 0, 0);
            progBar.Controls.Add(lblProgress, 0, 1);
            root.Controls.Add(progBar, 0, 5);

            // ------------------------------------------------------------------ log
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Both;
            // Word wrap is off and both scroll bars are shown, so each log line stays on one row
            // and long paths scroll sideways.
            log.WordWrap = false;
            log.Dock = DockStyle.Fill;
            log.Font = Theme.Mono;
            log.AccessibleName = "Protokoll der letzten Aktion";
            root.Controls.Add(log, 0, 6);

            Controls.Add(root);
            // Enter anywhere on the form clicks the backup button, and Esc clicks the cancel
            // button.
            AcceptButton = btnBackup;
            CancelButton = btnCancel;

            // tab order
            this.banner.TabStop = false;
            // TabIndex values count within their parent container. The top-level groups are
            // ordered sources, target, options, actions, then log, and each group's children are
            // numbered inside that group.
            grpSrc.TabIndex = 0;
            lstSources.TabIndex = 0; srcButtons.TabIndex = 1; btnAdd.TabIndex = 0; btnRemove.TabIndex = 1;
            grpTgt.TabIndex = 1; tgtGrid.TabIndex = 0; txtTarget.TabIndex = 0; btnTarget.TabIndex = 1;
            opts.TabIndex = 2; chkExact.TabIndex = 0; chkVerify.TabIndex = 1; numDays.TabIndex = 2;
            actsStack.TabIndex = 3; acts.TabIndex = 0; acts2.TabIndex = 1;
            btnPreview.TabIndex = 0; btnBackup.TabIndex = 1; btnVerify.TabIndex = 2; btnRestore.TabIndex = 3; btnCancel.TabIndex = 4;
            btnTask.TabIndex = 0; btnOpenTarget.TabIndex = 1; btnOpenLogs.TabIndex = 2; btnHelp.TabIndex = 3;
            progBar.TabStop = false;
            log.TabIndex = 4;

            // Sets the first wrap width; the Resize handler below keeps it in step with the window
            // width.
            WrapBanner();
            Resize += (s, e) => WrapBanner();

            // Tooltips stay up for 8 seconds, appear after 0.4 seconds, and also show when the
            // form is not the active window.
            var tt = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200, ShowAlways = true };
            tt.SetToolTip(btnAdd, "Ordner hinzufügen, der gesichert werden soll. Der Ordner wird nur gelesen, nie verändert.");
            tt.SetToolTip(btnRemove, "Den ausgewählten Quellordner aus der Liste nehmen (nicht vom Datenträger löschen).");
            tt.SetToolTip(btnTarget, "Zielordner wählen (USB-Stick, externe Platte oder Netzlaufwerk). Das Ziel darf nicht in einem Quellordner liegen.");
            tt.SetToolTip(btnPreview, "Zeigt, was kopiert würde, und verändert nichts.");
            tt.SetToolTip(btnBackup, "Sicherung jetzt ausführen. Die Quelle wird nur gelesen; im Ziel wird nichts endgültig gelöscht.");
            tt.SetToolTip(btnVerify, "Alle Dateien im Ziel mit der SHA-256-Prüfliste vergleichen.");
            tt.SetToolTip(btnRestore, "Dateien probeweise in einen getrennten Testordner zurückholen und mit der Prüfliste vergleichen.");
            tt.SetToolTip(btnCancel, "Laufenden Vorgang sauber abbrechen. Bereits kopierte Dateien bleiben gültig.");
            tt.SetToolTip(btnTask, "Eine tägliche Windows-Erinnerung anlegen oder entfernen. Die Erinnerung sichert nichts selbst.");
            tt.SetToolTip(btnOpenTarget, "Den Zielordner im Explorer öffnen.");
            tt.SetToolTip(btnOpenLogs, "Den Protokollordner im Ziel öffnen.");
            tt.SetToolTip(btnHelp, "Kurzanleitung anzeigen.");
            tt.SetToolTip(chkExact, "Auch bei gleicher Größe und Zeit die Dateiinhalte per Prüfsumme vergleichen (langsamer, genauer).");
            tt.SetToolTip(chkVerify, "Nach jeder Sicherung automatisch die Prüfliste gegen die Dateien prüfen.");
            tt.SetToolTip(numDays, "Nach so vielen Tagen ohne Sicherung den Status als überfällig anzeigen.");

            // The form-wide theme runs after every control is in place. The calls after it give
            // single controls their own style on top of it.
            Theme.Apply(this);
            Theme.Primary(btnBackup);
            foreach (var b in new[] { btnAdd, btnRemove, btnTarget, btnPreview, btnVerify, btnRestore, btnTask, btnOpenTarget, btnOpenLogs, btnHelp })
                Theme.Outline(b);
            Theme.DangerOutline(btnCancel);
            infoExact.ForeColor = Theme.Muted;
            infoRestore.ForeColor = Theme.Muted;
            log.Font = Theme.Mono;
            log.BackColor = Theme.Surface2;
            lblProgress.ForeColor = Theme.Muted;

            // Settings load on Shown, not in the constructor, so the config read, the status, the
            // free-space check and the scheduler query all run once the window is visible.
            Shown += (s, e) => LoadAll();
            FormClosing += (s, e) =>
            {
                // Closing during a run asks first, and answering No keeps the window open.
                // Answering Yes sets the cancel flag and lets the form close. The run's later
                // continuation goes through Ui, which does nothing once the form is disposed.
                if (busy)
                {
                    var r = MessageBox.Show(this, "Es läuft gerade eine Aktion. Abbrechen und beenden? Bereits kopierte Dateien bleiben gültig.",
                        "DW BackupWächter", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) { e.Cancel = true; return; }
                    if (rep != null) rep.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Gives every action button the same look: sized to its text, a 6 px gap on the right,
        /// padding and flat style. It also attaches the click handler, so each button gets exactly
        /// one handler from here.
        /// </summary>
        private static void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(0, 0, 6, 0);
            b.Padding = new Padding(8, 2, 8, 2);
            b.Click += click;
            b.FlatStyle = FlatStyle.Flat;
        }

        /// <summary>
        /// Limits the banner label to the client width minus 40, but never below 200; a height of 0
        /// leaves the height unlimited. For example, a client width of 940 gives 900 and a client
        /// width of 180 gives 200.
        /// </summary>
        private void WrapBanner()
        {
            bannerText.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 40), 0);
        }

        private void LoadAll()
        {
            // Without this flag, setting chkVerify.Checked below would fire SaveOptions while
            // numDays still shows its default of 7. A stored interval of 30 would then be
            // overwritten with 7 before numDays is filled.
            loading = true;
            cfg = Config.Load(cfgPath);
            lstSources.Items.Clear();
            foreach (var s in cfg.Sources) lstSources.Items.Add(s);
            txtTarget.Text = cfg.Target;
            chkVerify.Checked = cfg.AutoVerify;
            // NumericUpDown throws for values outside Minimum to Maximum, so the stored interval
            // is clamped first: 0 becomes 1 and 400 becomes 365.
            numDays.Value = Math.Max(1, Math.Min(365, cfg.IntervalDays));
            chkExact.Checked = false;
            loading = false;
            // Refreshes only after loading is cleared. RefreshTaskButton may save the config if
            // the scheduler's real state differs from the stored flag.
            RefreshAll();
            // Shows setup steps when nothing has been configured yet: no sources and no target.
            if (cfg.Sources.Count == 0 && string.IsNullOrEmpty(cfg.Target))
                lblProgress.Text = "Zum Einrichten: Quellordner hinzufügen, Ziel wählen, dann 'Vorschau' und 'Jetzt sichern'.";
        }

        /// <summary>
        /// Copies the current control values into cfg and writes the file. A failed write shows up
        /// in the progress label rather than as an exception, so a settings error does not break
        /// the action that triggered the save.
        /// </summary>
        private void SaveConfig()
        {
            if (loading) return;
            // The whole list is rebuilt from the list box each time, so the stored order always
            // matches the displayed order.
            cfg.Sources = lstSources.Items.Cast<string>().ToList();
            cfg.Target = txtTarget.Text.Trim();
            cfg.AutoVerify = chkVerify.Checked;
            cfg.IntervalDays = (int)numDays.Value;
            try { cfg.Save(cfgPath); }
            catch (Exception ex) { lblProgress.Text = "Einstellungen konnten nicht gespeichert werden: " + ex.Message; }
        }

        /// <summary>
        /// Used by the option controls. After saving it recomputes the banner, since a changed
        /// reminder interval may change whether the status counts as overdue.
        /// </summary>
        private void SaveOptions()
        {
            if (loading) return;
            SaveConfig();
            RefreshStatus();
        }

        private void RefreshAll()
        {
            RefreshStatus();
            RefreshFree();
            RefreshTaskButton();
        }

        /// <summary>
        /// Asks Status.Compute for a level and text, using the current UTC time. The level picks
        /// the color and the prefix; any level outside the three listed falls back to muted accent,
        /// normal text color and no prefix.
        /// </summary>
        private void RefreshStatus()
        {
            var st = Status.Compute(cfg, DateTime.UtcNow);
            Color accent, fg;
            string prefix;
            switch (st.Level)
            {
                case StatusLevel.Ok: accent = Theme.Success; fg = Theme.Success; prefix = "In Ordnung: "; break;
                case StatusLevel.Warn: accent = Theme.Warning; fg = Theme.Warning; prefix = "Hinweis: "; break;
                case StatusLevel.Bad: accent = Theme.Danger; fg = Theme.Danger; prefix = "Achtung: "; break;
                default: accent = Theme.Muted; fg = Theme.Text; prefix = ""; break;
            }
            // The banner background is the surface color tinted toward the accent by Theme.Tint.
            // The label gets the same background so it does not show as a separate box.
            var tint = Theme.Tint(Theme.Surface, accent, 12);
            this.banner.BackColor = tint;
            this.bannerText.ForeColor = fg;
            this.bannerText.BackColor = tint;
            this.bannerText.Text = prefix + st.Text;
        }

        /// <summary>
        /// Fills the line under the target box. An empty box says no target is chosen, a missing
        /// folder says the target is unreachable, and an exception from Normalize or FreeSpace is
        /// shown as an invalid path.
        /// </summary>
        private void RefreshFree()
        {
            var raw = txtTarget.Text.Trim();
            if (raw.Length == 0) { lblFree.Text = "Noch kein Ziel gewählt."; return; }
            try
            {
                var tgt = PathUtil.Normalize(raw);
                if (!Fs.DirExists(tgt))
                { lblFree.Text = "Das Ziel ist zurzeit nicht erreichbar (Stick nicht eingesteckt oder Netzlaufwerk getrennt?)."; return; }
                // A negative result is shown as unknown free space.
                long free = PathUtil.FreeSpace(tgt);
                string extra = "";
                // The size of the versions folders is extra information only; any exception from
                // Layout or the scan just leaves it out.
                try
                {
                    var layout = new Layout(tgt);
                    if (Fs.DirExists(layout.Versions)) extra = "  ·  " + Fmt.Bytes(DirBytes(layout.Versions)) + " in Versionsordnern";
                }
                catch { }
                lblFree.Text = "Ziel erreichbar. Freier Platz: " + (free >= 0 ? Fmt.Bytes(free) : "unbekannt") + "." + extra;
            }
            catch (Exception ex) { lblFree.Text = "Ungültiger Zielpfad: " + ex.Message; }
        }

        /// <summary>
        /// Sums the sizes of all files below dir, at any depth. A file whose size cannot be read is
        /// skipped. If the enumeration itself throws, the outer catch returns the total counted so
        /// far, so the result may be too low but the method never throws.
        /// </summary>
        private static long DirBytes(string dir)
        {
            long total = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Queries the scheduler for the reminder task and sets the button text and style to match.
        /// An exception from the query counts as no task.
        /// </summary>
        private void RefreshTaskButton()
        {
            bool exists = false;
            // This task name must be written exactly the same here and in both ToggleTask calls,
            // or the button would track a different task than it creates or removes.
            try { exists = ReminderTask.Exists("TorsaNia-Erinnerung"); } catch { }
            btnTask.Text = exists ? "Erinnerung entfernen" : "Tägliche Erinnerung einrichten …";
            if (exists) Theme.DangerOutline(btnTask); else Theme.Outline(btnTask);
            // Brings the stored flag in line with the scheduler, for example after the task was
            // deleted outside the program. It saves only when the two differ.
            if (cfg != null && cfg.ReminderTask != exists)
            {
                cfg.ReminderTask = exists;
                SaveConfig();
            }
        }

        private void AddSource()
        {
            using (var d = new FolderBrowserDialog
            {
                Description = "Ordner wählen, der gesichert werden soll (er wird nur gelesen).",
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var p = d.SelectedPath;
                // The duplicate check ignores case but compares the raw strings. "D:\Fotos" and
                // "d:\fotos" count as one folder, while a spelling of the same folder with a
                // trailing backslash would be added again.
                if (lstSources.Items.Cast<string>().Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) return;
                lstSources.Items.Add(p);
                SaveConfig();
                // The status is recomputed because the set of sources has changed.
                RefreshStatus();
            }
        }

        private void RemoveSource()
        {
            // With nothing selected, SelectedIndex is -1 and nothing is removed.
            if (lstSources.SelectedIndex < 0) return;
            lstSources.Items.RemoveAt(lstSources.SelectedIndex);
            SaveConfig();
            RefreshStatus();
        }

        private void ChooseTarget()
        {
            using (var d = new FolderBrowserDialog
            {
                Description = "Ziel wählen (zum Beispiel ein Ordner auf dem USB-Stick). Das Ziel darf nicht in einem Quellordner liegen.",
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The chosen path goes into the box and then through TargetChanged, exactly as a
                // typed path would.
                txtTarget.Text = d.SelectedPath;
                TargetChanged();
            }
        }

        /// <summary>
        /// Commits the target box. This also runs on every focus loss, so leaving the box unchanged
        /// saves again but keeps the target id.
        /// </summary>
        private void TargetChanged()
        {
            if (loading) return;
            // This comparison must run before SaveConfig, which overwrites cfg.Target. Any
            // difference, even one of case only, clears TargetId: changing "E:\Sicherung" to
            // "e:\sicherung" clears it, and an unchanged value keeps it. The id is later passed to
            // the engine as ExpectedTargetId.
            if (!string.Equals(txtTarget.Text.Trim(), cfg.Target, StringComparison.Ordinal)) cfg.TargetId = "";
            SaveConfig();
            RefreshFree();
            RefreshStatus();
        }

        /// <summary>
        /// Passes an action to the UI thread without waiting for it. The action is dropped if the
        /// form is disposed or has no window handle yet, and an exception from BeginInvoke is
        /// swallowed in case the handle is destroyed between the check and the call.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        private void AppendLog(string s)
        {
            // Keeps the log box bounded: past 400,000 characters only the last 200,000 remain. For
            // example, 400,050 characters are cut to the last 200,000 before the new line is
            // appended.
            if (log.TextLength > 400000) log.Text = log.Text.Substring(log.TextLength - 200000);
            log.AppendText(s + "\r\n");
        }

        /// <summary>
        /// Toggles between running and idle. Open target, open logs and help stay usable during a
        /// run; everything that edits settings or starts a run is disabled.
        /// </summary>
        private void SetBusy(bool b)
        {
            busy = b;
            foreach (var c in new Control[] { btnAdd, btnRemove, btnTarget, btnPreview, btnBackup, btnVerify, btnRestore, btnTask, chkExact, chkVerify, numDays, txtTarget, lstSources })
                c.Enabled = !b;
            btnCancel.Enabled = b;
            // The bar resets to 0 only when a run ends, so the next run starts from an empty bar.
            if (!b) bar.Value = 0;
        }

        /// <summary>
        /// Both delegates are called from the worker thread, so each one passes its UI work through
        /// Ui.
        /// </summary>
        private Reporter NewReporter()
        {
            return new Reporter
            {
                Log = s => Ui(() => AppendLog(s)),
                Progress = (p, s) =>
                {
                    // Throttles updates to at most one per 120 ms, except that a value of 100
                    // always passes. For example, 41 percent arriving 50 ms after the last update
                    // is dropped, and 43 percent at 130 ms is shown and restarts the stopwatch.
                    if (progressWatch.ElapsedMilliseconds < 120 && p < 100) return;
                    progressWatch.Restart();
                    // The value is clamped to 0 to 100 because ProgressBar throws outside its
                    // default range.
                    Ui(() => { bar.Value = Math.Max(0, Math.Min(100, p)); lblProgress.Text = s; });
                }
            };
        }

        /// <summary>
        /// Saves first, so the current settings are written even when the check fails. Only a
        /// backup needs sources; verify and restore test work from the target alone.
        /// </summary>
        private bool CheckSetup(bool needSources)
        {
            SaveConfig();
            if (needSources && lstSources.Items.Count == 0)
            {
                MessageBox.Show(this, "Bitte zuerst mindestens einen Quellordner hinzufügen.", "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (txtTarget.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Bitte zuerst ein Ziel wählen.", "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        private void StartBackup(bool dry, bool allowNew = false)
        {
            // The busy check blocks a second start, for example from Enter through AcceptButton,
            // while a run is going.
            if (busy || !CheckSetup(true)) return;
            log.Clear();
            // All inputs are read here on the UI thread, because the worker must not touch the
            // controls.
            var opt = new BackupOptions
            {
                Sources = lstSources.Items.Cast<string>().ToList(),
                Target = txtTarget.Text.Trim(),
                DryRun = dry,
                HashCompare = chkExact.Checked,
                ExpectedTargetId = cfg.TargetId,
                AllowNewTarget = allowNew,
            };
            bool verifyAfter = chkVerify.Checked;
            SetBusy(true);
            rep = NewReporter();
            // The worker and its continuation use this local copy, which stays tied to this run
            // even after rep is replaced.
            var myRep = rep;

            // Runs the engine on a thread pool thread and returns the run result together with the
            // optional verify result.
            Task.Run(() =>
            {
                var engine = new BackupEngine(opt, myRep);
                var res = engine.Run();
                VerifyResult v = null;
                // Verifies only after a real, unaborted backup that wrote a manifest, and only if
                // the option was checked when the run started.
                if (!dry && !res.Aborted && res.ManifestWritten && verifyAfter)
                {
                    myRep.Line("");
                    myRep.Line("Prüfe die Sicherung gegen die Prüfliste …");
                    v = Verifier.Verify(opt.Target, myRep, null);
                }
                // A pair carries both results through the task; Value is null when no verification
                // ran.
                return new KeyValuePair<RunResult, VerifyResult>(res, v);
            }).ContinueWith(t => Ui(() =>
            {
                // The continuation runs on a pool thread and passes all UI work through Ui.
                // SetBusy(false) comes first, so the controls return even if a later step fails.
                SetBusy(false);
                // An exception inside the worker faults the task. Its innermost message goes to
                // the label and the full exception to the log.
                if (t.IsFaulted)
                {
                    lblProgress.Text = "Unerwarteter Fehler: " + t.Exception.GetBaseException().Message;
                    AppendLog("FEHLER: " + t.Exception.GetBaseException());
                    return;
                }
                var res = t.Result.Key;
                var v = t.Result.Value;

                // A preview lists up to 300 planned entries and up to 100 entries it would skip,
                // and records nothing.
                if (dry)
                {
                    // Only the first 300 plan entries are listed; a marker line follows when there
                    // are more.
                    foreach (var p in res.Plan.Take(300)) AppendLog("  " + p);
                    if (res.Plan.Count > 300) AppendLog("  … (weitere nicht angezeigt)");
                    foreach (var p in res.Skipped.Take(100)) AppendLog("  würde übersprungen: " + p);
                }
                else
                {
                    // A real run is recorded in the config with the current UTC time, whether or
                    // not it was aborted; the verify result is recorded only if verification ran.
                    cfg.RecordBackup(res, DateTime.UtcNow);
                    if (v != null) cfg.RecordVerify(v, DateTime.UtcNow);
                    SaveConfig();
                }

                AppendLog("");
                // Skipped files are listed here only for real runs, since a preview already listed
                // them above. Failures and warnings are listed for both, each capped at 100
                // entries.
                foreach (var p in res.Skipped.Take(100)) if (!dry) AppendLog("  übersprungen: " + p);
                foreach (var p in res.Failed.Take(100)) AppendLog("  FEHLER: " + p);
                foreach (var p in res.Warnings.Take(100)) AppendLog("  Hinweis: " + p);

                // Only the text before the first newline of the abort reason goes to the label;
                // the full reason appears in the dialogs below.
                lblProgress.Text = res.Aborted ? "Abgebrochen: " + FirstLine(res.AbortReason)
                    : dry ? "Vorschau fertig. Es wurde nichts verändert." : "Fertig.";
                // Refreshes the banner, the free space and the reminder button so they show the
                // newly recorded run.
                RefreshAll();

                // When the engine asks for confirmation of a new target, a Yes starts the same
                // kind of run again with allowNew set. This is possible because busy was already
                // cleared above; the new run clears the log and checks the setup again.
                if (res.NeedsConfirmation)
                {
                    var r = MessageBox.Show(this, res.AbortReason + "\n\nDieses Ziel trotzdem als neues Sicherungsziel verwenden?",
                        "DW BackupWächter", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes) StartBackup(dry, allowNew: true);
                }
                else if (res.Aborted && !res.AbortReason.StartsWith("Vom Benutzer", StringComparison.Ordinal))
                {
                    // Aborts whose reason starts with "Vom Benutzer" get no dialog; any other
                    // abort reason is shown in full.
                    MessageBox.Show(this, res.AbortReason, "DW BackupWächter - Sicherung nicht ausgeführt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!dry && (res.Failed.Count > 0 || (v != null && !v.AllOk)))
                {
                    MessageBox.Show(this, "Die Sicherung ist mit Problemen beendet. Bitte das Protokoll im unteren Fenster ansehen.",
                        "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// Returns the text before the first newline, trimmed; text with no newline comes back
        /// unchanged and untrimmed. For example, "Ziel fehlt \nDetails" gives "Ziel fehlt".
        /// </summary>
        private static string FirstLine(string s)
        {
            var i = (s ?? "").IndexOf('\n');
            return i >= 0 ? s.Substring(0, i).Trim() : s;
        }

        private void StartVerify()
        {
            // Verification does not need sources, only a target.
            if (busy || !CheckSetup(false)) return;
            log.Clear();
            var target = txtTarget.Text.Trim();
            SetBusy(true);
            rep = NewReporter();
            var myRep = rep;
            // Verifies the whole target against its manifest on a worker thread; the continuation
            // handles the result on the UI thread.
            Task.Run(() => Verifier.Verify(target, myRep, null)).ContinueWith(t => Ui(() =>
            {
                SetBusy(false);
                if (t.IsFaulted)
                {
                    lblProgress.Text = "Unerwarteter Fehler: " + t.Exception.GetBaseException().Message;
                    return;
                }
                var v = t.Result;
                // The result is recorded even when no manifest was found or the run was aborted.
                cfg.RecordVerify(v, DateTime.UtcNow);
                SaveConfig();

                AppendLog("");
                // The message is logged only for a missing manifest or an abort; otherwise the up
                // to 200 listed problems make up the log.
                if (v.NoManifest || v.Aborted) AppendLog(v.Message);
                foreach (var p in v.Problems.Take(200)) AppendLog("  " + p);
                lblProgress.Text = v.Aborted || v.NoManifest ? v.Message
                    : v.AllOk ? "Alle Dateien in Ordnung." : "Es wurden Abweichungen gefunden.";
                RefreshAll();
                // A missing manifest, or an abort the user did not ask for, shows the message.
                // Deviations in a complete run show the summary. A run the user cancelled shows no
                // dialog.
                if (v.NoManifest || (v.Aborted && !v.Cancelled))
                    MessageBox.Show(this, v.Message, "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else if (!v.AllOk && !v.Aborted)
                    MessageBox.Show(this, v.Summary() + "\n\nDetails stehen im Protokollfenster. Sichern Sie danach erneut; beschädigte Dateien lassen sich aus den Versionsordnern oder der Quelle ersetzen.",
                        "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        }

        private void StartRestore()
        {
            if (busy || !CheckSetup(false)) return;
            string parentDir;
            bool sample;
            int count;
            // The dialog values are copied out before the using block disposes the dialog.
            using (var dlg = new RestoreDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                parentDir = dlg.Folder;
                sample = dlg.Sample;
                count = dlg.Count;
            }
            log.Clear();
            var target = txtTarget.Text.Trim();
            var sources = lstSources.Items.Cast<string>().ToList();
            SetBusy(true);
            rep = NewReporter();
            var myRep = rep;
            // Runs the restore test on a worker thread with the target, the chosen parent folder,
            // the current sources, the sample choice and the count; the current tick count is
            // passed as the last argument.
            Task.Run(() => RestoreTester.Run(target, parentDir, sources, sample, count, myRep, null, null, Environment.TickCount))
                .ContinueWith(t => Ui(() =>
                {
                    SetBusy(false);
                    if (t.IsFaulted)
                    {
                        lblProgress.Text = "Unerwarteter Fehler: " + t.Exception.GetBaseException().Message;
                        return;
                    }
                    // Unlike verification, a restore test is not recorded in the config.
                    var r = t.Result;
                    AppendLog("");
                    if (r.Aborted) AppendLog(r.Message);
                    foreach (var p in r.Problems.Take(200)) AppendLog("  " + p);
                    lblProgress.Text = r.Aborted ? r.Message : r.AllOk ? "Wiederherstellungstest bestanden." : "Wiederherstellungstest: Abweichungen gefunden.";
                    // An aborted test shows its message and stops; there is no test folder to
                    // offer.
                    if (r.Aborted)
                    {
                        MessageBox.Show(this, r.Message, "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Both outcomes show the summary and offer to open the test folder, with an
                    // information icon on success and a warning icon otherwise.
                    string details = r.Summary();
                    var ask = r.AllOk
                        ? details + "\n\nDer Testordner kann gelöscht werden, wenn Sie ihn nicht mehr brauchen. Jetzt öffnen?"
                        : details + "\n\nBitte Protokollfenster ansehen. Jetzt den Testordner öffnen?";
                    if (MessageBox.Show(this, ask, "DW BackupWächter", MessageBoxButtons.YesNo,
                        r.AllOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning) == DialogResult.Yes)
                        OpenFolder(r.TestFolder);
                }));
        }

        /// <summary>
        /// If the reminder task exists, it is removed; otherwise the user confirms, picks a time
        /// and the task is created. Both branches finish with RefreshTaskButton, which reads the
        /// real scheduler state again, so the button is right even when create or remove fails.
        /// </summary>
        private void ToggleTask()
        {
            bool exists = false;
            // An exception from the query counts as no task, which leads to the create path.
            try { exists = ReminderTask.Exists("TorsaNia-Erinnerung"); } catch { }
            if (exists)
            {
                string err;
                // On failure the error text from the scheduler is shown and the stored flag is
                // left unchanged.
                if (ReminderTask.Remove("TorsaNia-Erinnerung", out err))
                {
                    lblProgress.Text = "Erinnerungsaufgabe entfernt.";
                    this.cfg.ReminderTask = false;
                    SaveConfig();
                }
                else
                    MessageBox.Show(this, "Die Aufgabe konnte nicht entfernt werden:\n" + err, "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshTaskButton();
                return;
            }
            if (MessageBox.Show(this,
                "Es wird eine geplante Aufgabe in der Windows-Aufgabenplanung angelegt (nur für Ihr Benutzerkonto, ohne Administratorrechte).\n\n" +
                "Sie startet täglich dieses Programm mit '--erinnerung'. Das zeigt nur eine Meldung, wenn die Sicherung " +
                "überfällig ist, und sichert nichts.\n\nSie können sie hier jederzeit wieder entfernen. Aufgabe anlegen?",
                "DW BackupWächter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Default time offered in the prompt, which checks the HH:mm format before returning.
            string time = "10:00";
            using (var pick = new TimePrompt(time))
            {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                time = pick.Value;
            }
            string err2;
            // The task is created to start the current executable at the chosen time under the
            // same name that RefreshTaskButton queries.
            if (ReminderTask.Create(Application.ExecutablePath, time, "TorsaNia-Erinnerung", out err2))
            {
                lblProgress.Text = "Erinnerungsaufgabe angelegt (täglich " + time + ").";
                this.cfg.ReminderTask = true;
                SaveConfig();
            }
            else
                MessageBox.Show(this, "Die Aufgabe konnte nicht angelegt werden:\n" + err2, "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshTaskButton();
        }

        private void OpenFolder(string path)
        {
            try
            {
                // Existence is checked on the long-path form of the normalized path. Empty input
                // or a missing folder gives an information message instead of starting the file
                // browser.
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(PathUtil.Lp(PathUtil.Normalize(path))))
                { MessageBox.Show(this, "Der Ordner ist nicht erreichbar: " + path, "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Starts explorer.exe directly, without the shell, with the normalized path in
                // quotes so spaces in it survive.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + PathUtil.Normalize(path) + "\"") { UseShellExecute = false });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "DW BackupWächter", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void OpenLogs()
        {
            var raw = txtTarget.Text.Trim();
            if (raw.Length == 0) return;
            // Does nothing for an empty target; an exception from Normalize or Layout is swallowed
            // without a message.
            try { OpenFolder(new Layout(PathUtil.Normalize(raw)).Logs); } catch { }
        }

        /// <summary>
        /// Shows text read-only in a modal window with a close button.
        /// </summary>
        private void ShowText(string title, string text)
        {
            Button ok;
            using (var f = new Form
            {
                Text = title,
                Size = new Size(820, 640),
                StartPosition = FormStartPosition.CenterParent,
                Font = Theme.Body,
                MinimizeBox = false,
            })
            {
                // The text box below needs CRLF to break lines. The replacement first turns CRLF
                // into LF and then every LF into CRLF, so mixed input such as "a\nb\r\nc" becomes
                // "a\r\nb\r\nc" without doubled returns.
                var tb = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Font = Theme.Body,        // help text needs no monospace alignment
                    AccessibleName = "Hilfetext",
                };
                // One button closes the window for both Enter and Esc, through AcceptButton and
                // CancelButton.
                ok = new Button { Text = "Schließen", Dock = DockStyle.Bottom, Height = 34, DialogResult = DialogResult.OK };
                f.Controls.Add(tb);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                f.CancelButton = ok;
                // An empty selection keeps the text from appearing fully selected when the window
                // opens.
                tb.Select(0, 0);
                f.Shown += (s, e) => { Theme.Apply(f); Theme.Primary(ok); };
                f.ShowDialog(this);
            }
        }

        // ------------------------------------------------------------------ nested dialogs
        private sealed class RestoreDialog : Form
        {
            /// <summary>
            /// The getters below read these controls live, so the caller must read them after
            /// ShowDialog and before disposing the dialog.
            /// </summary>
            private readonly TextBox folder = new TextBox();
            private readonly RadioButton rbSample = new RadioButton();
            private readonly RadioButton rbAll = new RadioButton();
            public string Folder { get { return this.folder.Text.Trim(); } }
            /// <summary>
            /// Both radio buttons sit in the same container, so they exclude each other: true means
            /// a sample, false means all files.
            /// </summary>
            public bool Sample { get { return this.rbSample.Checked; } }
            /// <summary>
            /// The count is returned even when all files are chosen; the caller passes it along in
            /// either case.
            /// </summary>
            public int Count { get { return (int)num.Value; } }
            private readonly NumericUpDown num = new NumericUpDown();

            public RestoreDialog()
            {
                this.Text = "Wiederherstellungstest";
                this.Font = Theme.Body;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(560, 270);
                var lbl = new Label
                {
                    Left = 14,
                    Top = 12,
                    Width = 530,
                    Height = 70,
                    Text = "Der Test holt Dateien aus der Sicherung in einen getrennten Testordner zurück und vergleicht sie mit der SHA-256-Prüfliste. Ihre Quellordner und die Sicherung bleiben unverändert. Der Testordner darf weder im Ziel noch in einem Quellordner liegen.",
                };
                rbSample.Text = "Zufällige Stichprobe mit";
                rbSample.Left = 14;
                rbSample.Top = 92;
                rbSample.Width = 190;
                // A sample is preselected, so the default test does not copy the whole backup.
                rbSample.Checked = true;
                num.Left = 208;
                num.Top = 90;
                num.Width = 70;
                // The sample size is limited to 1 to 100,000 files, with a default of 10.
                num.Minimum = 1;
                num.Maximum = 100000;
                num.Value = 10;
                var lblFiles = new Label { Left = 284, Top = 94, Width = 100, Text = "Dateien" };
                rbAll.Text = "Alle Dateien zurückholen (braucht entsprechend Platz)";
                rbAll.Left = 14;
                rbAll.Top = 122;
                rbAll.Width = 520;
                var lbl2 = new Label { Left = 14, Top = 158, Width = 300, Text = "Testordner anlegen in:" };
                folder.Left = 14;
                folder.Top = 180;
                folder.Width = 430;
                // The default parent folder is the user's temp folder, with its trailing backslash
                // removed.
                folder.Text = Path.GetTempPath().TrimEnd('\\');
                folder.AccessibleName = "Ordner für den Testordner";
                var btn = new Button { Left = 452, Top = 178, Width = 94, Height = 28, Text = "Wählen ..." };
                btn.Click += (s, e) =>
                {
                    using (var d = new FolderBrowserDialog())
                        if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
                };
                // Starten closes with OK through its DialogResult without any check of its own;
                // the folder is passed on to the restore test as entered.
                var ok = new Button { Left = 340, Top = 222, Width = 100, Height = 32, Text = "Starten", DialogResult = DialogResult.OK };
                var cancel = new Button { Left = 446, Top = 222, Width = 100, Height = 32, Text = "Abbrechen", DialogResult = DialogResult.Cancel };
                Controls.AddRange(new Control[] { lbl, rbSample, num, lblFiles, rbAll, lbl2, folder, btn, ok, cancel });
                AcceptButton = ok;
                CancelButton = cancel;
                Shown += (s, e) => { Theme.Apply(this); Theme.Primary(ok); };
            }
        }

        private sealed class TimePrompt : Form
        {
            /// <summary>
            /// The time stays text; Value returns it trimmed, and the caller passes it on to the
            /// scheduler.
            /// </summary>
            private readonly TextBox tb = new TextBox();
            public string Value { get { return tb.Text.Trim(); } }
            public TimePrompt(string def)
            {
                this.Text = "Uhrzeit der Erinnerung";
                this.Font = Theme.Body;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(360, 130);
                var lbl = new Label { Left = 14, Top = 14, Width = 330, Text = "Täglich um (Format HH:mm, zum Beispiel 10:00):" };
                tb.Left = 14;
                tb.Top = 42;
                tb.Width = 100;
                tb.Text = def;
                tb.AccessibleName = "Uhrzeit";
                // Unlike Cancel, this button has no fixed DialogResult, so the dialog closes only
                // after the check below succeeds.
                var ok = new Button { Left = 140, Top = 84, Width = 100, Height = 30, Text = "Anlegen" };
                var cancel = new Button { Left = 246, Top = 84, Width = 100, Height = 30, Text = "Abbrechen", DialogResult = DialogResult.Cancel };
                ok.Click += (s, e) =>
                {
                    // Accepts hours 0 to 23, with one or two digits, and minutes as exactly two
                    // digits from 00 to 59. For example, "7:05" and "23:59" pass, while "24:00"
                    // and "10:0" fail and keep the dialog open.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(tb.Text.Trim(), "^([01]?\\d|2[0-3]):[0-5]\\d$"))
                    { MessageBox.Show(this, "Bitte eine Uhrzeit im Format HH:mm eingeben, zum Beispiel 10:00.", Text); return; }
                    // Setting DialogResult closes the modal dialog with OK.
                    DialogResult = DialogResult.OK;
                };
                Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
                // Enter runs the same check through the accept button; Esc cancels.
                AcceptButton = ok;
                CancelButton = cancel;
                Shown += (s, e) => { Theme.Apply(this); Theme.Primary(ok); };
            }
        }

        // ------------------------------------------------------------------ help text
        private const string HelpText =
"DW BackupWächter - Nutzung\r\n" +
"\r\n" +
"EINRICHTEN\r\n" +
"- Quellordner: 'Ordner hinzufügen ...' wählt die Ordner, die gesichert werden sollen. Sie werden nur gelesen, nie verändert.\r\n" +
"- Ziel: USB-Stick, externe Platte oder Netzlaufwerk wählen. Das Ziel darf nicht in einem Quellordner liegen.\r\n" +
"  Im Ziel entsteht der Ordner 'BackupWaechter' mit den Unterordnern aktuell, versionen, pruefliste und protokoll.\r\n" +
"\r\n" +
"SICHERN\r\n" +
"- 'Vorschau' zeigt, was kopiert würde, und verändert nichts.\r\n" +
"- 'Jetzt sichern' kopiert Neues und Geändertes (beim ersten Mal alles). Zuerst wird geprüft, ob im Ziel genug Platz ist.\r\n" +
"- Geänderte oder in der Quelle gelöschte Dateien wandern im Ziel nach 'versionen\\<Datum_Uhrzeit>'. Es wird nichts endgültig gelöscht.\r\n" +
"- Gesperrte oder nicht lesbare Dateien werden übersprungen und im Protokoll genannt. Der Lauf geht weiter.\r\n" +
"- 'Abbrechen' beendet den Lauf sauber. Bereits kopierte Dateien bleiben gültig, der nächste Lauf macht weiter.\r\n" +
"- Jede Sicherung schreibt eine SHA-256-Prüfliste und ein Protokoll ins Ziel.\r\n" +
"- Option 'Genau vergleichen': Auch bei gleicher Größe und Zeit werden die Inhalte per SHA-256 verglichen (langsamer).\r\n" +
"\r\n" +
"PRÜFEN\r\n" +
"- 'Sicherung prüfen' vergleicht alle Dateien im Ziel mit der Prüfliste (SHA-256) und meldet fehlende, veränderte oder nicht lesbare Dateien.\r\n" +
"- Option 'Nach dem Sichern prüfen': macht das automatisch nach jeder Sicherung.\r\n" +
"- 'Wiederherstellungstest ...' holt eine zufällige Stichprobe (oder alle Dateien) in einen getrennten Testordner zurück\r\n" +
"  und vergleicht sie mit der Prüfliste. Der Testordner darf weder im Ziel noch in einem Quellordner liegen.\r\n" +
"\r\n" +
"STATUS UND ERINNERUNG\r\n" +
"- Oben steht in Klartext, wann zuletzt gesichert wurde und ob alle Dateien geprüft sind.\r\n" +
"- 'Erinnern nach ... Tagen': ist die letzte Sicherung älter, wird der Status als überfällig markiert.\r\n" +
"- 'Tägliche Erinnerung einrichten ...' legt auf Ihren ausdrücklichen Wunsch eine geplante Aufgabe in der Windows-Aufgabenplanung an\r\n" +
"  (nur für Ihr Benutzerkonto). Sie zeigt nur eine Erinnerung an und sichert nichts. 'Erinnerung entfernen' löscht sie wieder.\r\n" +
"\r\n" +
"KOMMANDOZEILE\r\n" +
"  TorsaNia.exe --status | --probelauf | --sichern | --pruefen | --wiederherstellungstest [Ordner] | --help | --version\r\n" +
"  Optionen: --quelle <Ordner> (mehrfach), --ziel <Ordner>, --konfig <Datei>, --genau, --alle, --anzahl <n>, --neues-ziel\r\n" +
"  '--probelauf' ändert nichts im Ziel, '--sichern' kopiert wirklich. Ohne --quelle/--ziel gelten die gespeicherten Einstellungen.\r\n" +
"  Erinnerung: --erinnerung [--text], --aufgabe-anlegen [HH:mm], --aufgabe-entfernen, --aufgabe-status\r\n" +
"  Rückgabewert: 0 = in Ordnung, 1 = mit Hinweisen (zum Beispiel übersprungene Dateien), 2 = Fehler oder Abbruch.\r\n" +
"\r\n" +
"WICHTIG\r\n" +
"- Die Sicherung ist nicht verschlüsselt. Bewahren Sie Stick oder Platte sicher auf.\r\n" +
"- Eine einzige Kopie ist keine vollständige Datensicherung. Halten Sie nach Möglichkeit ein zweites Ziel an einem anderen Ort bereit.\r\n" +
"- Alte Versionen im Ordner 'versionen' löscht das Programm nie; das können Sie bei Platzmangel selbst im Explorer tun.\r\n" +
"\r\n" +
"DATENSCHUTZ\r\n" +
"- Alles geschieht lokal. Es gibt keine Netzwerkverbindung des Programms, keine Telemetrie, keine Konten.\r\n" +
"- Einstellungen: %APPDATA%\\TorsaNia\\konfig.txt\r\n" +
"\r\n" +
"Lizenz: MIT. Keine Gewährleistung.\r\n" +
"Kontakt: https://backup-tools.example/\r\n";
    }
}
