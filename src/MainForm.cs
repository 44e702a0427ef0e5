/*
 * Main window with three sections (rules, preview-and-run and folder watch), reading and writing
 * one settings object that SaveSettings persists after each change. A preview hands cloned rules
 * to Planner.Plan on a worker task and shows the result, kept in lastPlan, in lvPlan. Running
 * rescans, keeps only the checked rows that the rescan still confirms and passes them to
 * Executor.Apply with a new log path. Undo previews a chosen log with Undoer.Preview before
 * calling Undoer.Undo on it. Watcher callbacks are marshalled to the UI thread into OnReady, which
 * either appends the file to the preview or applies it into a per-session log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelnoZo
{
    /// <summary>Hauptfenster (Branding-Design). Regeln anlegen, Zielordner befüllen, Download-Kram sortieren.
    /// Die Regeln sind beim ersten Start ausgeschaltet. Gesperrte Dateien werden nicht sortiert.</summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set only by the tray menu's quit item, so OnClosing closes for real instead of hiding to
        /// the tray, and skips the still-watching prompt.
        /// </summary>
        bool exiting;
        /// <summary>
        /// Limits the tray balloon to the first hide of a session; later hides show the icon
        /// silently.
        /// </summary>
        bool trayHintShown;
        /// <summary>
        /// Loaded once in the constructor. Edits go straight into this object and are persisted
        /// through SaveSettings, which reports failures in the status card instead of throwing.
        /// </summary>
        Settings st;
        /// <summary>
        /// Latest preview. StartPlan replaces it, OnReady adds single watched files to it in
        /// note-only mode, and FillPlan renders it; it stays null until the first preview or noted
        /// file.
        /// </summary>
        PlanResult lastPlan;

        FolderWatcher watcher;
        /// <summary>
        /// Opened by the first automatic action of a watch session and kept open, so every
        /// automatic action of that session goes into one log; StopWatch and OnClosing dispose it
        /// and clear the field, so the next session starts a new log.
        /// </summary>
        LogWriter sessionLog;
        /// <summary>
        /// Path of the log behind sessionLog; OnReady sets it together with sessionLog.
        /// </summary>
        string sessionLogPath;
        /// <summary>
        /// Raised while code sets check boxes or clears a list, so RuleChecked and the ItemCheck
        /// handler of lvPlan ignore those changes instead of saving settings, warning or vetoing
        /// the check.
        /// </summary>
        bool suppress;
        /// <summary>
        /// True while a background preview runs. UpdateButtons disables preview, run, mark and undo
        /// meanwhile, and the F5 shortcut checks btnPlan.Enabled, so no second preview can start.
        /// </summary>
        bool busy;
        /// <summary>
        /// Counts per file path how often OnReady has handed a locked or too-new file back to the
        /// watcher. Keys ignore case, like Windows paths. An entry is removed once its file is
        /// ready, and the whole table is cleared when watching starts.
        /// </summary>
        readonly Dictionary<string, int> retries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        readonly Label hdrTitle = new Label();
        readonly Label hdrSub = new Label();
        readonly Panel banner = new Panel();
        readonly Label bannerText = new Label();
        readonly Label footer = new Label();
        /// <summary>
        /// Accent colour read by the status card painter on each paint; SetStatus changes it before
        /// invalidating the banner.
        /// </summary>
        Color statusAccent = Theme.Muted;
        readonly TextBox txtFolder = new TextBox();
        readonly Button btnBrowse = new Button();
        readonly Button btnHelp = new Button();
        readonly SectionTabs tabs = new SectionTabs();
        readonly List<RadioButton> sectionButtons = new List<RadioButton>();

        readonly ListView lvRules = new ListView();
        readonly Button btnNew = new Button();
        readonly Button btnEdit = new Button();
        readonly Button btnDel = new Button();
        readonly Button btnUp = new Button();
        readonly Button btnDown = new Button();
        readonly Button btnDefaults = new Button();

        readonly ListView lvPlan = new ListView();
        /// <summary>
        /// Glyph buttons are stored as plain Button so Setup and the Theme helpers treat them like
        /// the others.
        /// </summary>
        readonly Button btnPlan = new IconButton(ActionGlyph.Preview);
        readonly Button btnRun = new IconButton(ActionGlyph.Start);
        readonly Button btnMark = new Button();
        readonly Button btnUndo = new IconButton(ActionGlyph.Undo);
        readonly Label planInfo = new Label();
        readonly Label planRulesSummary = new Label();
        readonly Label planVolume = new Label();
        readonly SplitContainer splitPlan = new SplitContainer();

        readonly Button btnWatch = new Button();
        readonly Button btnPause = new Button();
        readonly CheckBox chkAuto = new CheckBox();
        readonly CheckBox chkTray = new CheckBox();
        readonly NumericUpDown numWait = new NumericUpDown();
        readonly ListView lvEvents = new ListView();
        readonly Label watchInfo = new Label();

        readonly NotifyIcon notify = new NotifyIcon();
        /// <summary>
        /// A field rather than a local of the constructor because UpdateButtons rewrites its text
        /// and enabled state whenever the watch state changes.
        /// </summary>
        readonly MenuItem miPause = new MenuItem();

        /// <summary>Reiterfläche, die auf Wunsch die nativen Reiterköpfe und den Rahmen wegschneidet.</summary>
        sealed class SectionTabs : TabControl
        {
            /// <summary>
            /// When true, UpdateClip limits the control's Region to its DisplayRectangle, so only
            /// the page area is drawn and takes input, while the native headers and border fall
            /// outside. BuildSections sets it only when high contrast is off.
            /// </summary>
            public bool ClipNativeChrome { get; set; }

            /// <summary>
            /// Layout, resize and handle creation can each change DisplayRectangle, so all three
            /// recompute the clip after the base handling.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                UpdateClip();
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                UpdateClip();
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                UpdateClip();
            }

            void UpdateClip()
            {
                // Nothing is clipped while the option is off or before the handle exists.
                if (!ClipNativeChrome || !IsHandleCreated) return;
                Rectangle client = DisplayRectangle;
                // Before the first real layout the display area can be 1 pixel or less; clipping
                // to that would hide the whole page, so the current region is kept until a usable
                // size arrives.
                if (client.Width <= 1 || client.Height <= 1) return;
                // The previous region is disposed only after the new one is assigned, so the
                // control never holds a disposed region.
                Region old = Region;
                Region = new Region(client);
                if (old != null) old.Dispose();
            }
        }

        /// <summary>
        /// Builds the window in a fixed order: header, status card, folder row, the three pages,
        /// footer, tray menu, then values from settings, tooltips and theming. Theming comes last
        /// because Theme.Apply recolours controls that already exist, and several colours are set
        /// again after it.
        /// </summary>
        public MainForm()
        {
            // Settings are loaded before any control is built, because RuleStatusText, the folder
            // box and the rule list all read st.
            st = Settings.Load(Settings.DefaultPath);
            Text = "DW Ordnungshüter " + Texts.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(960, 640);
            Size = new Size(1180, 760);
            StartPosition = FormStartPosition.CenterScreen;
            // Extracting the executable's icon may fail; the form then keeps its default icon, and
            // the tray icon has its own fallback further below.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(20), BackColor = Theme.Bg };
            // The gradient is painted behind the transparent children, which is why header, folder
            // row and footer use a transparent BackColor.
            root.Paint += (s, e) => Theme.PaintGradientBackground(root, e);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));   // Kopf
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // Statusleiste
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // Ordner
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // Reiter/Inhalt
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));   // Fußzeile

            // ---------- Kopf ----------
            var header = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), BackColor = Color.Transparent };
            // Draws a 14-pixel accent dot at the left edge and a one-pixel rule along the bottom;
            // title and subtitle start at x 26 and 28 so they sit right of the dot.
            header.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(brush, 0, 10, 14, 14);
                using (var pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            hdrTitle.Text = "DW Ordnungshüter";
            BrandTypography.ApplyTitle(hdrTitle, Theme.Heading);
            hdrTitle.ForeColor = Theme.Text;
            hdrTitle.AutoSize = true;
            hdrTitle.Location = new Point(26, 4);
            hdrTitle.BackColor = Color.Transparent;
            hdrSub.Text = "Regeln · Vorschau · Rückgängig · Papierkorb statt Löschen";
            hdrSub.Font = Theme.Subhead;
            hdrSub.ForeColor = Theme.Muted;
            hdrSub.AutoSize = true;
            hdrSub.Location = new Point(28, 40);
            hdrSub.BackColor = Color.Transparent;
            header.Controls.Add(hdrTitle);
            header.Controls.Add(hdrSub);
            root.Controls.Add(header, 0, 0);

            // ---------- Statusleiste ----------
            banner.Dock = DockStyle.Top;
            // The card grows with its text through AutoSize but never below 54 pixels; WrapBanner
            // keeps the same floor when it recomputes the height.
            banner.MinimumSize = new Size(0, 54);
            banner.Padding = new Padding(20, 12, 16, 12);
            banner.Margin = new Padding(0, 0, 0, 8);
            banner.AutoSize = true;
            bannerText.Dock = DockStyle.Fill;
            bannerText.AutoSize = true;
            bannerText.Font = Theme.Section;
            // The initial text counts the enabled rules; SetStatus reapplies it with the muted
            // accent after theming.
            bannerText.Text = RuleStatusText();
            banner.Controls.Add(bannerText);
            banner.AccessibleName = "Status";
            bannerText.AccessibleName = "Statusmeldung";
            banner.AccessibleRole = AccessibleRole.StatusBar;
            // The painter reads BackColor and statusAccent at paint time, so SetStatus only has to
            // change them and invalidate. Resize invalidates too, so the card border follows the
            // new size.
            banner.Paint += (s, e) => Theme.PaintStatusCard(banner, e, banner.BackColor, statusAccent);
            banner.Resize += (s, e) => banner.Invalidate();
            root.Controls.Add(banner, 0, 1);

            // ---------- Ordner ----------
            var folderRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 4, 0, 8), BackColor = Color.Transparent };
            var lblF = new Label { Text = "Ordner", AutoSize = true, Margin = new Padding(0, 10, 8, 0), ForeColor = Theme.Muted, BackColor = Color.Transparent };
            txtFolder.Width = 560;
            txtFolder.Height = 32;
            txtFolder.AccessibleName = "Zu sortierender Ordner";
            txtFolder.Text = st.Folder;
            // Only a changed, trimmed path is stored, so tabbing through the box does not rewrite
            // the settings file. The path is not validated here; CheckFolder does that before any
            // preview, run or watch.
            txtFolder.Leave += (s, e) =>
            {
                if (st.Folder != txtFolder.Text.Trim()) { st.Folder = txtFolder.Text.Trim(); SaveSettings(); }
            };
            Setup(btnBrowse, "Ordner wählen …", (s, e) => Browse());
            // The help text is shown in a modal TextDialog that is built on each click and
            // disposed when it closes.
            Setup(btnHelp, "Hilfe", (s, e) =>
            {
                using (var dialog = new TextDialog("DW Ordnungshüter — Hilfe",
                    "DW Ordnungshüter - Nutzung\n\n" +
                    "GRUNDSATZ\n" +
                    "- Die mitgelieferten Regeln sind beim ersten Start AUS. Es passiert nichts, bis Sie Regeln einschalten und ausdrücklich ausführen.\n" +
                    "- Dateien werden nur verschoben oder in den Papierkorb gelegt, nie dauerhaft gelöscht und nie überschrieben.\n\n" +
                    "ORDNER\n" +
                    "- Vorbelegt ist Ihr Downloads-Ordner. 'Ordner wählen ...' wählt einen anderen. Ganze Laufwerke und Systemordner (Windows, Programme, ProgramData) werden nicht bearbeitet. Es werden nur Dateien direkt im Ordner behandelt, keine Unterordner.\n\n" +
                    "REGELN (Reiter 'Regeln')\n" +
                    "- Eine Regel hat Bedingungen und eine Aktion. Alle angegebenen Bedingungen müssen zutreffen: Dateiendungen (zum Beispiel 'pdf, docx'), Namensmuster, Größe (MB) und Alter in Tagen (nach Änderungs- oder Erstelldatum).\n" +
                    "- Namensmuster: Ohne * und ? bedeutet es 'Name enthält'. Mit * (beliebig viele Zeichen) und ? (ein Zeichen) muss der ganze Name passen, zum Beispiel 'Scan*.pdf'. Mehrere Muster mit Semikolon trennen. Groß-/Kleinschreibung spielt keine Rolle.\n" +
                    "- Eine Regel ohne jede Bedingung wird abgelehnt, weil sie auf alle Dateien passen würde.\n" +
                    "- Aktion 'Verschieben': Zielordner relativ zum gewählten Ordner (zum Beispiel Sortiert\\Bilder) oder absolut. Platzhalter: {Jahr}, {Monat} (aus dem Änderungsdatum der Datei) und {Endung}.\n" +
                    "- Aktion 'Papierkorb': Die Datei kommt in den Windows-Papierkorb und lässt sich dort wiederherstellen.\n" +
                    "- Es gilt die erste eingeschaltete Regel, die passt. Die Reihenfolge lässt sich ändern.\n" +
                    "- Der Haken vor einer Regel schaltet sie ein oder aus.\n\n" +
                    "VORSCHAU UND AUSFÜHREN (Reiter 'Vorschau und Ausführen')\n" +
                    "- 'Probelauf' zeigt, was geschehen würde, ohne etwas zu ändern. Übersprungene Dateien stehen mit Grund in der Liste: unfertige Downloads (.crdownload, .part, .tmp, .download, .partial, .opdownload), gesperrte oder gerade geänderte Dateien.\n" +
                    "- Zeilen abhaken und 'Ausgewählte ausführen' klicken. Das Protokoll wird vor jeder Aktion geschrieben (%LOCALAPPDATA%\\MelnoZo\\Protokolle).\n" +
                    "- Existiert der Zielname schon, wird ' (2)', ' (3)' ... angehängt.\n" +
                    "- 'Rückgängig ...' wählt ein Protokoll (das letzte ist vorbelegt), zeigt eine Vorschau und verschiebt Dateien zurück, wenn der alte Name frei ist. Dateien im Papierkorb stellen Sie dort wieder her.\n\n" +
                    "ÜBERWACHUNG (Reiter 'Überwachung')\n" +
                    "- 'Überwachung starten' beobachtet den gewählten Ordner. Neue Dateien werden erst geprüft, wenn ihre Größe einige Sekunden unverändert ist.\n" +
                    "- Ohne Haken bei 'Automatisch ausführen' werden passende Dateien nur im Reiter 'Vorschau und Ausführen' vorgemerkt. Mit Haken werden sie sofort nach den eingeschalteten Regeln sortiert und protokolliert.\n" +
                    "- 'Pause' hält die Überwachung an; währenddessen ankommende Dateien werden nicht vorgemerkt (ein Probelauf findet sie trotzdem).\n" +
                    "- Die Überwachung läuft nur, solange das Programm geöffnet ist. Mit 'Beim Schließen im Infobereich weiterlaufen' bleibt es als Symbol neben der Uhr (Rechtsklick: Öffnen, Pause, Beenden).\n\n" +
                    "KOMMANDOZEILE\n" +
                    "  MelnoZo.exe --probelauf <Ordner> [--alle-regeln]\n" +
                    "  MelnoZo.exe --help\n" +
                    "  MelnoZo.exe --version\n" +
                    "Die Kommandozeile zeigt nur die Vorschau und ändert nichts. --alle-regeln nimmt auch ausgeschaltete Regeln in die Vorschau.\n\n" +
                    "HINWEISE\n" +
                    "- Verschobene Dateien brechen Verknüpfungen und Verweise, die auf den alten Ort zeigen.\n" +
                    "- Lokal, ohne Netzwerk, ohne Telemetrie. Es werden nur Name, Typ, Datum und Größe der Dateien verwendet, nie der Inhalt.\n\n" +
                    "Lizenz: MIT. Keine Gewährleistung.\n" +
                    "Kontakt: https://hersteller.example/"))
                    dialog.ShowDialog(this);
            });
            folderRow.Controls.AddRange(new Control[] { lblF, txtFolder, btnBrowse, btnHelp });
            root.Controls.Add(folderRow, 0, 2);

            // ---------- Reiter ----------
            tabs.Dock = DockStyle.Fill;
            tabs.Margin = new Padding(0, 0, 0, 8);
            var tpRules = new TabPage("Regeln");
            var tpPlan = new TabPage("Vorschau und Ausführen");
            var tpWatch = new TabPage("Überwachung");
            // Pages must exist before BuildSections, which makes one section button per page and
            // reads the page captions.
            tabs.TabPages.AddRange(new[] { tpRules, tpPlan, tpWatch });
            BuildRules(tpRules);
            BuildPlan(tpPlan);
            BuildWatch(tpWatch);
            // BuildSections returns either the tab control itself, in high contrast, or a host
            // panel with the button bar above the tabs.
            root.Controls.Add(BuildSections(), 0, 3);

            footer.Text = "DW Ordnungshüter  " + Texts.Version + "  ·  Raldazo Ware  ·  lokal, ohne Konto";
            footer.Dock = DockStyle.Fill;
            footer.TextAlign = ContentAlignment.MiddleLeft;
            footer.ForeColor = Theme.Muted;
            footer.Font = Theme.KpiLabel;
            footer.BackColor = Color.Transparent;
            root.Controls.Add(footer, 0, 4);
            Controls.Add(root);

            // ---------- Taskleistensymbol ----------
            var cm = new ContextMenu();
            var miOpen = new MenuItem("Öffnen");
            miOpen.Click += (s, e) => ShowFromTray();
            miPause.Text = "Überwachung pausieren";
            miPause.Click += (s, e) => TogglePause();
            var miQuit = new MenuItem("Beenden");
            // Setting exiting before Close lets OnClosing skip both the hide-to-tray path and the
            // watch prompt.
            miQuit.Click += (s, e) => { exiting = true; Close(); };
            cm.MenuItems.AddRange(new[] { miOpen, miPause, new MenuItem("-"), miQuit });
            notify.ContextMenu = cm;
            notify.Text = "DW Ordnungshüter";
            // Uses the form icon if extraction worked, else the system application icon, so the
            // tray icon is never empty.
            notify.Icon = Icon ?? SystemIcons.Application;
            notify.DoubleClick += (s, e) => ShowFromTray();

            // FillRules also fills the enabled-rules summary on the preview page.
            FillRules();
            // These assignments run after BuildWatch has attached its handlers, so a value that
            // differs from the control default is written back through SaveSettings. The wait is
            // clamped to the box range of 1 to 600 because NumericUpDown rejects values outside
            // Minimum and Maximum: a stored 0 becomes 1, a stored 900 becomes 600.
            chkAuto.Checked = st.AutoRun;
            chkTray.Checked = st.MinimizeToTray;
            numWait.Value = Math.Max(1, Math.Min(600, st.MinAgeSeconds));

            // Sets the watch-dependent captions and enabled states, and the undo button's
            // description with the age of the latest log.
            UpdateButtons();
            RefreshUndoCaption();
            // OnClosing chooses between hiding to the tray, asking about a running watch and a
            // real shutdown.
            FormClosing += OnClosing;

            // Hilfetexte und Tastenkürzel-Texte sind schon bei der Erstellung gesetzt, damit sie von Anfang an vorlesbar sind.
            var tips = new ToolTip { AutoPopDelay = 9000, InitialDelay = 350, ReshowDelay = 200, ShowAlways = true };
            tips.SetToolTip(btnBrowse, "Ordner zum Sortieren wählen (keine Laufwerke, keine Systemordner).");
            tips.SetToolTip(btnHelp, "Kurzanleitung.");
            btnPlan.AccessibleDescription = "Nur Vorschau, ändert keine Dateien. Tastenkürzel F5.";
            tips.SetToolTip(btnPlan, "Zeigt den Plan – ändert nichts.");
            tips.SetToolTip(btnRun, "Markierte Dateien jetzt sortieren (mit Bestätigung).");
            tips.SetToolTip(btnUndo, "Letzte Sortierung anhand des Protokolls rückgängig machen.");
            tips.SetToolTip(btnWatch, "Ordner auf neue Dateien überwachen.");
            tips.SetToolTip(chkAuto, "Neue Dateien sofort nach den eingeschalteten Regeln sortieren.");

            // Theme.Apply recolours everything generically; the button-specific styles come after
            // it so they are not overwritten. Delete gets the danger outline, preview the primary
            // style, run only an outline.
            Theme.Apply(this);
            Theme.Outline(btnRun);
            Theme.Primary(btnPlan);
            Theme.DangerOutline(btnDel);
            foreach (Button b in new[] { btnBrowse, btnHelp, btnNew, btnEdit, btnUp, btnDown, btnDefaults, btnMark, btnUndo, btnWatch, btnPause })
                Theme.Outline(b);

            // Theme.Apply färbt alle normalen Labelflächen gedeckt. Grafische Karten,
            // Marken-/Kopfflächen und die Statusliste dürfen nicht wie echte Textfelder aussehen.
            planVolume.ForeColor = Theme.Gold;
            hdrTitle.ForeColor = Theme.Text;
            hdrSub.ForeColor = Theme.Muted;
            footer.ForeColor = Theme.Muted;
            // Reapplying the current text recomputes the status colours, which Theme.Apply has
            // just overwritten.
            SetStatus(bannerText.Text, Theme.Muted);
            // The banner's width is known only after layout, so the wrap height is recomputed on
            // every resize and once when the window is first shown.
            Resize += (s, e) => WrapBanner();
            Shown += (s, e) => WrapBanner();
            // Der geteilte Reiter „Vorschau und Ausführen" braucht nur im sichtbaren Fenster eine tragfähige
            // Mindesthöhe. In kleinen Fenstern versteckt ein Trenner mindestens die Statusleiste; enge Mindestflächen
            // reißen beim Aktivieren erst recht über die Kante des Reiters.
            Shown += (s, e) => {
                // Example: a split 400 pixels high gets a distance of max(150, min(200, 220)) =
                // 200; at exactly 340 it gets max(150, min(200, 160)) = 160, leaving 180 for the
                // list. Below 340 the default minimum sizes and distance stay.
                if (splitPlan.Height >= 340) {
                    splitPlan.Panel1MinSize = 150;
                    splitPlan.Panel2MinSize = 180;
                    splitPlan.SplitterDistance = Math.Max(150, Math.Min(200, splitPlan.Height - 180));
                }
            };
        }

        /// <summary>
        /// Shared setup for text buttons: auto-size, flat style, click handler, then
        /// Theme.SizeButton. The handler is added, not replaced, so calling this twice on one
        /// button would attach it twice.
        /// </summary>
        void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text;
            b.AutoSize = true;
            b.FlatStyle = FlatStyle.Flat;
            b.Click += click;
            Theme.SizeButton(b, false);
        }

        /// <summary>Statusmeldung setzen. Die Karte wird mit der Akzentfarbe neu gezeichnet und in der Höhe
        /// an den Text angepasst.</summary>
        void SetStatus(string text, Color accent)
        {
            // Null becomes empty text. In high contrast the text uses the system window text
            // colour and only the painted card keeps the accent.
            bannerText.Text = text ?? "";
            statusAccent = accent;
            bannerText.ForeColor = Theme.HighContrast ? SystemColors.WindowText : accent;
            banner.BackColor = Theme.Surface;
            banner.Invalidate();
            // The new text can need more or fewer lines, so the card height is recomputed every
            // time.
            WrapBanner();
        }

        string RuleStatusText()
        {
            // Example: 2 of 5 rules enabled gives "Bereit: 2 von 5 Regeln aktiv." followed by the
            // preview note; with none enabled a separate text says no rule is active.
            int enabled = st.Rules.Count(rule => rule.Enabled);
            if (enabled == 0) return "Bereit: Keine Regel aktiv. Die Vorschau verändert keine Dateien.";
            return "Bereit: " + enabled + " von " + st.Rules.Count + " Regeln aktiv. Die Vorschau verändert keine Dateien.";
        }

        void WrapBanner()
        {
            // At 40 pixels or less the banner has not been laid out yet, and a measurement would
            // be meaningless.
            if (banner.Width <= 40) return;
            // Usable text width is the client width minus the horizontal padding and a 12-pixel
            // margin, at least 120. Example: client width 800 with padding 20 + 16 gives 752.
            int width = Math.Max(120, banner.ClientSize.Width - banner.Padding.Horizontal - 12);
            // Height 0 leaves the height open, so the result is the height the word-wrapped text
            // needs at that width.
            Size fit = TextRenderer.MeasureText(bannerText.Text, bannerText.Font,
                new Size(width, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // Limiting the label to the same width makes it wrap where the measurement did.
            bannerText.MaximumSize = new Size(width, 0);
            // Text height plus vertical padding (12 + 12) plus 4, at least 54: text 40 pixels high
            // gives 68.
            banner.Height = Math.Max(54, fit.Height + banner.Padding.Vertical + 4);
        }

        void SaveSettings()
        {
            // A failure leaves the change in memory only and shows the reason in the status card;
            // callers carry on as if it had been saved.
            try { st.Save(Settings.DefaultPath); }
            catch (Exception ex) { SetStatus("Einstellungen konnten nicht gespeichert werden: " + ex.Message, Theme.Danger); }
        }

        // ------------------------------------------------------------------ Regeln
        void BuildRules(TabPage p)
        {
            // Toolbar that wraps its buttons onto further lines when the page is narrow.
            var tb = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 4, 4, 2), WrapContents = true };
            Setup(btnNew, "Neue Regel ...", (s, e) => NewRule());
            Setup(btnEdit, "Bearbeiten ...", (s, e) => EditRule());
            Setup(btnDel, "Regel löschen", (s, e) => DeleteRule());
            Setup(btnUp, "Nach oben", (s, e) => MoveRule(-1));
            Setup(btnDown, "Nach unten", (s, e) => MoveRule(1));
            Setup(btnDefaults, "Standardregeln ergänzen", (s, e) => AddDefaults());
            foreach (Button b in new[] { btnNew, btnEdit, btnDel, btnUp, btnDown, btnDefaults })
            {
                b.Padding = new Padding(6, 1, 6, 1);
                b.Margin = new Padding(0, 0, 4, 0);
            }
            tb.Controls.AddRange(new Control[] { btnNew, btnEdit, btnDel, btnUp, btnDown, btnDefaults });

            lvRules.Dock = DockStyle.Fill;
            lvRules.View = View.Details;
            lvRules.FullRowSelect = true;
            lvRules.GridLines = false;
            // Check boxes switch rules on and off; ItemChecked goes through RuleChecked, which can
            // refuse.
            lvRules.CheckBoxes = true;
            lvRules.HideSelection = false;
            lvRules.MultiSelect = false;
            lvRules.Columns.Add("Regel (Haken = eingeschaltet)", 330);
            lvRules.Columns.Add("Bedingungen", 400);
            lvRules.Columns.Add("Aktion", 300);
            lvRules.AccessibleName = "Regeln";
            lvRules.ItemChecked += (s, e) => RuleChecked(e.Item);
            // Double-click opens the editor for the selected rule, the same as the edit button.
            lvRules.DoubleClick += (s, e) => EditRule();

            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Padding = new Padding(6, 4, 6, 0),
                Text = "Es gilt die erste eingeschaltete Regel, die auf eine Datei passt. " +
                       "Alle Standardregeln sind zunächst ausgeschaltet."
            };
            p.Controls.Add(lvRules);   // Reihenfolge im TabPage: erst Tabelle, dann Hinweis unten, dann Knöpfe oben
            p.Controls.Add(hint);
            p.Controls.Add(tb);
            // Docked controls are laid out from the back of the z-order forwards; bringing the
            // list to the front makes it fill only what the top toolbar and bottom hint leave.
            lvRules.BringToFront();
        }

        void FillRules()
        {
            // Setting Checked on new items raises ItemChecked; suppress keeps RuleChecked from
            // saving or refusing during the rebuild.
            suppress = true;
            lvRules.BeginUpdate();
            lvRules.Items.Clear();
            // One row per rule in st.Rules order, with the rule itself in Tag; MoveRule and
            // EditRule rely on a row's index matching its rule's index in the list.
            foreach (Rule r in st.Rules)
            {
                var it = new ListViewItem(r.Name);
                it.Checked = r.Enabled;
                it.Tag = r;
                it.SubItems.Add(r.Describe());
                it.SubItems.Add(r.DescribeAction());
                // Disabled rules are muted, enabled rules that Validate rejects get the danger
                // colour, and all others the normal text colour.
                if (!r.Enabled) it.ForeColor = Theme.Muted;
                else if (r.Validate() != null) it.ForeColor = Theme.Danger;   // ohne Bedingung: ungültig
                else it.ForeColor = Theme.Text;
                // Row colours alternate by the row count before adding, so the first row gets
                // Surface.
                it.BackColor = lvRules.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2;
                lvRules.Items.Add(it);
            }
            lvRules.EndUpdate();
            suppress = false;
            // The preview page's list of enabled rules is refreshed with every rebuild.
            RefreshPlanRulesSummary();
        }

        void RuleChecked(ListViewItem it)
        {
            // Ignores checks set by FillRules or by the revert below.
            if (suppress) return;
            var r = it.Tag as Rule;
            if (r == null) return;
            // Only switching on is checked; switching off is always accepted.
            if (it.Checked)
            {
                string why = r.Validate();
                if (why != null)
                {
                    // The check is undone under suppress so that undoing it does not re-enter this
                    // method; the rule stays disabled and nothing is saved.
                    suppress = true; it.Checked = false; suppress = false;
                    MessageBox.Show(this, "Diese Regel lässt sich nicht einschalten:\r\n" + why, "Regel",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // The Rule in Tag is the same object as in st.Rules, so setting Enabled here changes
            // the settings directly before they are saved.
            r.Enabled = it.Checked;
            SaveSettings();
            RefreshPlanRulesSummary();
        }

        Rule SelectedRule()
        {
            // MultiSelect is off, so at most one row is selected; null when none is.
            return lvRules.SelectedItems.Count == 0 ? null : lvRules.SelectedItems[0].Tag as Rule;
        }

        string BaseFolder()
        {
            // A blank folder box falls back to Known.Downloads(); otherwise the trimmed text is
            // used without validation. Only the rule dialogs get this value.
            return string.IsNullOrWhiteSpace(txtFolder.Text) ? Known.Downloads() : txtFolder.Text.Trim();
        }

        void NewRule()
        {
            // A new rule goes to the end of the list, the lowest priority, since the first enabled
            // matching rule wins.
            using (var dialog = new RuleDialog(null, BaseFolder()))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                st.Rules.Add(dialog.Result);
                SaveSettings();
                FillRules();
            }
        }

        void EditRule()
        {
            Rule r = SelectedRule();
            if (r == null) return;
            // The dialog's Result replaces the old rule at the same index, keeping its priority.
            using (var dialog = new RuleDialog(r, BaseFolder()))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int idx = st.Rules.IndexOf(r);
                st.Rules[idx] = dialog.Result;
                SaveSettings();
                FillRules();
                // FillRules drops the selection, so the edited row is selected again when the
                // index is in range.
                if (idx >= 0 && idx < lvRules.Items.Count) lvRules.Items[idx].Selected = true;
            }
        }

        void DeleteRule()
        {
            Rule r = SelectedRule();
            if (r == null) return;
            // The default button is No, so pressing Enter does not delete.
            if (MessageBox.Show(this, "Möchten Sie die Regel \"" + r.Name + "\" wirklich unwiderruflich löschen?", "Regel löschen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            st.Rules.Remove(r);
            SaveSettings();
            FillRules();
        }

        void MoveRule(int dir)
        {
            Rule r = SelectedRule();
            if (r == null) return;
            // Example: rules A, B, C with B selected and dir -1 give i 1 and j 0, so the list
            // becomes B, A, C; moving the first rule up or the last one down returns without
            // change.
            int i = st.Rules.IndexOf(r);
            int j = i + dir;
            if (j < 0 || j >= st.Rules.Count) return;
            st.Rules.RemoveAt(i);
            st.Rules.Insert(j, r);
            SaveSettings();
            FillRules();
            // The rebuilt list has the same order as st.Rules, so row j is the moved rule.
            lvRules.Items[j].Selected = true;
        }

        /// <summary>Ergänzt fehlende Standardregeln (immer ausgeschaltet).</summary>
        void AddDefaults()
        {
            // Defaults are matched to existing rules by name, ignoring case. A default whose name
            // is present is skipped even if its content differs, and one the user renamed is added
            // again under its default name.
            int added = 0;
            foreach (Rule d in Settings.DefaultRules())
            {
                if (st.Rules.Any(r => string.Equals(r.Name, d.Name, StringComparison.OrdinalIgnoreCase))) continue;
                st.Rules.Add(d);
                added++;
            }
            // Saves and reports even when nothing was added; the status then reads "0
            // Standardregel(n) ergänzt".
            SaveSettings();
            FillRules();
            SetStatus(added + " Standardregel(n) ergänzt (ausgeschaltet).", Theme.Success);
        }

        // ------------------------------------------------------------------ Vorschau
        void BuildPlan(TabPage p)
        {
            // Toolbar with preview, mark all, run and undo; it wraps when narrow.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 6, 4, 2), WrapContents = true };
            Setup(btnPlan, "Probelauf (Vorschau)", (s, e) => StartPlan());
            Setup(btnMark, "Alle bereiten markieren", (s, e) => MarkAll());
            Setup(btnRun, "Ausgewählte ausführen ...", (s, e) => RunSelected());
            Setup(btnUndo, "Sortierung rückgängig", (s, e) => UndoDialog());
            bar.Controls.AddRange(new Control[] { btnPlan, btnMark, btnRun, btnUndo });

            var notice = new Label
            {
                Dock = DockStyle.Top, Height = 28,
                Padding = new Padding(6, 4, 6, 0),
                Text = "Vorschau-Modus — keine Dateien werden verschoben, bevor Sie ausdrücklich ausführen.",
                ForeColor = Theme.Warning, BackColor = Color.Transparent
            };
            planRulesSummary.Dock = DockStyle.Top;
            planRulesSummary.Height = 40;
            planRulesSummary.Padding = new Padding(6, 4, 6, 0);
            planRulesSummary.ForeColor = Theme.Muted;
            planRulesSummary.BackColor = Color.Transparent;

            planVolume.Dock = DockStyle.Top;
            planVolume.Height = 36;
            planVolume.Padding = new Padding(6, 2, 6, 0);
            planVolume.Font = Theme.KpiValue;
            planVolume.ForeColor = Theme.Gold;
            planVolume.BackColor = Color.Transparent;
            planVolume.Text = "Zu sortieren: noch kein Probelauf";

            planInfo.Dock = DockStyle.Fill;
            planInfo.Padding = new Padding(6, 4, 6, 0);
            planInfo.BackColor = Color.Transparent;

            // The upper pane holds the controls, the lower pane the plan list. Controls added
            // later dock first, so from the top the order is toolbar, notice, volume, rule
            // summary, then planInfo filling the rest.
            splitPlan.Dock = DockStyle.Fill;
            splitPlan.Orientation = Orientation.Horizontal;
            splitPlan.Panel1.Controls.Add(planInfo);
            splitPlan.Panel1.Controls.Add(planRulesSummary);
            splitPlan.Panel1.Controls.Add(planVolume);
            splitPlan.Panel1.Controls.Add(notice);
            splitPlan.Panel1.Controls.Add(bar);

            lvPlan.Dock = DockStyle.Fill;
            lvPlan.View = View.Details;
            lvPlan.FullRowSelect = true;
            lvPlan.GridLines = false;
            lvPlan.CheckBoxes = true;
            lvPlan.HideSelection = false;
            lvPlan.MultiSelect = false;
            lvPlan.Columns.Add("Datei", 260);
            lvPlan.Columns.Add("Größe", 80);
            lvPlan.Columns.Add("Regel", 200);
            lvPlan.Columns.Add("Ziel", 320);
            lvPlan.Columns.Add("Risiko", 120);
            lvPlan.Columns.Add("Status", 240);
            lvPlan.AccessibleName = "Vorschau";
            // ItemCheck fires before the check changes, so setting NewValue vetoes a user's
            // attempt to check a row that is not ready or has no PlanItem.
            lvPlan.ItemCheck += (s, e) =>
            {
                if (suppress) return;       // z.B. während ListView.Clear()
                var pi = lvPlan.Items[e.Index].Tag as PlanItem;
                if (pi == null || !pi.Ready) e.NewValue = CheckState.Unchecked; // nicht bereite Zeilen sind nicht ankreuzbar
            };
            splitPlan.Panel2.Controls.Add(lvPlan);
            p.Controls.Add(splitPlan);
        }

        static string FormatBytes(long n)
        {
            // Binary units, with one decimal for GB and MB and none for KB, formatted in the
            // current culture. Examples: 2048 bytes show as 2 KB and 5,242,880 bytes as 5.0 MB;
            // anything under 512 bytes shows as 0 KB.
            if (n >= 1024L * 1024 * 1024) return (n / (1024.0 * 1024 * 1024)).ToString("F1") + " GB";
            if (n >= 1024L * 1024) return (n / (1024.0 * 1024)).ToString("F1") + " MB";
            return (n / 1024.0).ToString("F0") + " KB";
        }

        /// <summary>Der Rückgängig-Knopf nennt das Protokoll nicht; der Zeitpunkt steht aber in seiner Beschreibung.</summary>
        void RefreshUndoCaption()
        {
            string caption = "Sortierung rückgängig";
            try
            {
                // Age in whole minutes of the newest log's last write, clamped to 0 if the file's
                // time lies ahead of the clock.
                string latest = Executor.LatestLog(null);
                if (latest != null && File.Exists(latest))
                {
                    int minutes = (int)Math.Max(0, (DateTime.Now - File.GetLastWriteTime(latest)).TotalMinutes);
                    caption += " (vor " + minutes + " Min)";
                }
            }
            catch { }
            // The visible caption stays fixed; only the accessible description carries the age,
            // for example "Sortierung rückgängig (vor 12 Min)". Any error while reading the log
            // leaves the description without the age.
            btnUndo.Text = "Sortierung rückgängig";
            btnUndo.AccessibleDescription = caption;
        }

        /// <summary>Zeigt unter der Vorschau, welche Regeln eingeschaltet sind, damit ein Probelauf ohne
        /// eingeschaltete Regel nicht unbemerkt leer bleibt.</summary>
        void RefreshPlanRulesSummary()
        {
            // Called from FillRules and RuleChecked, so it follows every rule change.
            var enabled = st.Rules.Where(r => r.Enabled).Select(r => r.Name).ToList();
            planRulesSummary.Text = enabled.Count == 0
                ? "Eingeschaltete Regeln: keine"
                : "Eingeschaltete Regeln: " + string.Join(", ", enabled);
        }

        /// <summary>Prüft den Ordner; zeigt bei Fehlern eine Meldung und liefert null.</summary>
        string CheckFolder()
        {
            // Validation runs on the raw box text, but the normalized form is what gets stored and
            // returned, so st.Folder can differ in form from what the box shows.
            string why = Guard.SourceError(txtFolder.Text);
            if (why != null)
            {
                MessageBox.Show(this, why, "Ordner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            string folder = Guard.Normalize(txtFolder.Text);
            // Saved only when the normalized path changed.
            if (st.Folder != folder)
            {
                st.Folder = folder;
                SaveSettings();
            }
            return folder;
        }

        PlanOptions Opts()
        {
            // Only the wait time from the watch page goes into the options, so preview, run and
            // watch all use the same minimum file age.
            return new PlanOptions { MinAgeSeconds = (int)numWait.Value };
        }

        /// <summary>Ersetzt die nativen Reiterköpfe durch eine Leiste aus Umschaltknöpfen. Bei hohem Kontrast
        /// bleibt der native Reiter unverändert.</summary>
        Control BuildSections()
        {
            // In high contrast the native tab control is returned as is, with its own headers and
            // keyboard handling.
            tabs.AccessibleName = "Bereiche des Ordnungshüters";
            if (Theme.HighContrast) return tabs;

            tabs.ClipNativeChrome = true;
            // Headers are shrunk to 1x1 flat buttons and clipped away through ClipNativeChrome;
            // TabStop false keeps focus off the hidden header strip.
            tabs.Appearance = TabAppearance.FlatButtons;
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(1, 1);
            tabs.Padding = Point.Empty;
            tabs.TabStop = false;

            TableLayoutPanel host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AccessibleRole = AccessibleRole.Grouping,
                                                        AccessibleName = "Bereich auswählen" };

            // One toggle button per page. Radio buttons in the same bar are mutually exclusive, so
            // checking one unchecks the others.
            for (int i = 0; i < tabs.TabPages.Count; i++) {
                // Copied on each pass so every handler keeps its own page index.
                int index = i;
                // Only the second page gets a shorter caption; AccessibleName keeps the full page
                // title.
                string title = i == 1 ? "Vorschau" : tabs.TabPages[i].Text;
                RadioButton b = new RadioButton {
                    Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, AutoSize = true,
                    Text = title, AccessibleName = tabs.TabPages[i].Text,
                    Padding = new Padding(12, 4, 12, 4), TabIndex = i, UseVisualStyleBackColor = false
                };
                b.CheckedChanged += delegate(object sender, EventArgs args) {
                    // Page and button are synced both ways: a checked button selects its page, and
                    // SelectedIndexChanged checks the button. The index comparison stops the
                    // exchange after one round.
                    if (b.Checked && tabs.SelectedIndex != index) tabs.SelectedIndex = index;
                    ApplySectionState(b);
                };
                // Focus changes restyle the button so the focus ring appears and disappears.
                b.GotFocus += delegate(object sender, EventArgs args) { ApplySectionState(b); };
                b.LostFocus += delegate(object sender, EventArgs args) { ApplySectionState(b); };
                sectionButtons.Add(b);
                bar.Controls.Add(b);
                ApplySectionState(b);
            }
            tabs.SelectedIndexChanged += delegate(object sender, EventArgs args) {
                if (tabs.SelectedIndex >= 0) sectionButtons[tabs.SelectedIndex].Checked = true;
            };
            // Checks the button of the initially selected page so bar and content agree from the
            // start.
            if (tabs.SelectedIndex >= 0) sectionButtons[tabs.SelectedIndex].Checked = true;

            host.Controls.Add(bar, 0, 0);
            host.Controls.Add(tabs, 0, 1);
            return host;
        }

        static void ApplySectionState(RadioButton b)
        {
            // Checked buttons get the raised surface and accent text. Focus overrides the border
            // with a 2-pixel focus ring; otherwise it is 1 pixel, in accent when checked and in
            // the border colour when not.
            b.BackColor = b.Checked ? Theme.Surface3 : Theme.Surface;
            b.ForeColor = b.Checked ? Theme.Accent : Theme.Text;
            b.FlatAppearance.BorderColor = b.Focused ? Theme.FocusRing : b.Checked ? Theme.Accent : Theme.Border;
            b.FlatAppearance.BorderSize = b.Focused ? 2 : 1;
            b.FlatAppearance.CheckedBackColor = Theme.Surface3;
            b.FlatAppearance.MouseOverBackColor = Theme.Surface3;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Strg+Tab und Strg+Umschalt+Tab wechseln zwischen den Bereichen.
            if (sectionButtons.Count > 0 && (keyData == (Keys.Control | Keys.Tab) || keyData == (Keys.Control | Keys.Shift | Keys.Tab))) {
                // Shift reverses the direction. Adding the section count keeps the sum
                // non-negative before the modulo: with 3 sections, going back from index 0 gives
                // (0 + 3 - 1) % 3 = 2, and going forward from 2 gives (2 + 3 + 1) % 3 = 0.
                int direction = (keyData & Keys.Shift) == Keys.Shift ? -1 : 1;
                tabs.SelectedIndex = (tabs.SelectedIndex + sectionButtons.Count + direction) % sectionButtons.Count;
                sectionButtons[tabs.SelectedIndex].Focus();
                return true;
            }
            // F5 works only while the preview button is enabled, that is while no background
            // preview runs; it switches to the preview page before starting.
            if (keyData == Keys.F5 && btnPlan.Enabled)
            {
                tabs.SelectedIndex = 1;
                btnPlan.PerformClick();
                return true;
            }
            // Everything else goes to the default handling, including Ctrl+Tab in high contrast,
            // where no section buttons exist.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void StartPlan()
        {
            // CheckFolder shows its own message for an invalid folder and saves a changed
            // normalized path.
            string folder = CheckFolder();
            if (folder == null) return;
            // The worker gets r.Clone() of every rule, enabled or not, rather than the objects the
            // rule list edits.
            List<Rule> rules = st.Rules.Select(r => r.Clone()).ToList();
            PlanOptions opts = Opts();

            busy = true;
            UpdateButtons();
            Cursor = Cursors.WaitCursor;
            SetStatus("Prüfe " + folder + " …", Theme.Accent);

            // Planner.Plan runs on a pool thread, and ContinueWith also runs off the UI thread, so
            // all UI work is posted back with BeginInvoke. busy is reset on both outcomes.
            Task.Run(() => Planner.Plan(folder, rules, opts, DateTime.Now))
                .ContinueWith(t => BeginInvoke(new Action(delegate
                {
                    busy = false;
                    Cursor = Cursors.Default;
                    if (t.IsFaulted)
                    {
                        UpdateButtons();
                        // The task wraps failures in an AggregateException; the base exception's
                        // message is what the user sees.
                        string why = t.Exception.GetBaseException().Message;
                        SetStatus("Fehler: " + why, Theme.Danger);
                        MessageBox.Show(this, why, "Probelauf nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // A successful plan replaces lastPlan entirely; rows the watcher noted before
                    // are replaced by whatever the new scan finds.
                    lastPlan = t.Result;
                    FillPlan();
                    UpdateButtons();
                    // Only ready items count: two ready files of 1 MB and 3 MB plus a locked 10 MB
                    // file show "Zu sortieren: 4.0 MB".
                    planVolume.Text = "Zu sortieren: " + FormatBytes(lastPlan.Items.Where(i => i.Ready).Sum(i => i.Length));
                    string summary = Summary.Text(lastPlan);
                    // When no rule is enabled, a hint to the rules page is added to the summary
                    // from Summary.Text, so an empty result is explained.
                    if (!st.Rules.Any(r => r.Enabled))
                        summary += " Es ist keine Regel eingeschaltet (Reiter 'Regeln').";
                    int blocked = lastPlan.Items.Count(i => !i.Ready);
                    planInfo.Text = summary;
                    // Any blocked item turns both info and status to the warning colour; otherwise
                    // both show success.
                    planInfo.ForeColor = blocked > 0 ? Theme.Warning : Theme.Success;
                    SetStatus(summary, blocked > 0 ? Theme.Warning : Theme.Success);
                    // Always ends on the preview page, also when RunSelected or UndoDialog started
                    // the preview.
                    tabs.SelectedIndex = 1;
                })));
        }

        void FillPlan()
        {
            // suppress keeps the ItemCheck handler out of the rebuild. Rows come in unchecked, so
            // nothing runs until the user marks rows.
            suppress = true;
            lvPlan.BeginUpdate();
            lvPlan.Items.Clear();
            if (lastPlan != null)
                // Reihenfolge: kritische Aktionen oben (Systemordner vor Papierkorb vor Umbenennung vor Verschiebung).
                foreach (PlanItem pi in lastPlan.Items.OrderByDescending(RiskLevel).ThenBy(i => i.Name))
                    AddPlanRow(pi);
            lvPlan.EndUpdate();
            suppress = false;
        }

        void AddPlanRow(PlanItem pi)
        {
            // Columns follow the headers set in BuildPlan; the target column stays empty for rows
            // that are not ready.
            var it = new ListViewItem(pi.Name);                     // Name
            it.SubItems.Add(FormatBytes(pi.Length));                // Größe
            it.SubItems.Add(pi.RuleName);                           // Regel
            it.SubItems.Add(pi.Ready ? "→  " + pi.Target : "");     // Ziel
            // The risk text uses the same precedence as RiskLevel: system folder, then recycle
            // bin, then name conflict, else a plain move.
            it.SubItems.Add(RiskLevel(pi) == 3 ? "⚠ Systemordner"   // Risiko
                     : pi.Action == RuleAction.Papierkorb ? "⚠ Papierkorb"
                     : pi.Renamed ? "⚠ Namenskonflikt" : "Verschieben");
            it.SubItems.Add(pi.StatusText);                         // Status
            it.Tag = pi;
            it.BackColor = lvPlan.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2;
            // System-folder and recycle-bin rows get the warning colour, renamed rows the danger
            // colour, other blocked rows the warning colour, and ready plain moves the normal
            // colour.
            if (RiskLevel(pi) == 3 || pi.Action == RuleAction.Papierkorb)
                it.ForeColor = Theme.Warning;
            else if (pi.Renamed)
                it.ForeColor = Theme.Danger;
            else if (!pi.Ready)
                it.ForeColor = Theme.Warning;
            else
                it.ForeColor = Theme.Text;
            lvPlan.Items.Add(it);
        }

        static int RiskLevel(PlanItem pi)
        {
            // A system-folder item is recognized only by "System", in any case, appearing in its
            // status text. Example: a renamed item bound for the recycle bin gets 2, not 1,
            // because the recycle-bin test comes first.
            if (pi.StatusText != null && pi.StatusText.IndexOf("System", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (pi.Action == RuleAction.Papierkorb) return 2;
            if (pi.Renamed) return 1;
            return 0;
        }

        void MarkAll()
        {
            // Checks exactly the ready rows and unchecks all others; suppress lets these changes
            // pass the ItemCheck handler.
            suppress = true;
            foreach (ListViewItem it in lvPlan.Items)
            {
                var pi = it.Tag as PlanItem;
                it.Checked = pi != null && pi.Ready;
            }
            suppress = false;
        }

        /// <summary>Bestätigungsdialog vor dem Verschieben oder dem Papierkorb. Der Text steht in einem
        /// schreibgeschützten Feld und lässt sich kopieren.</summary>
        bool ConfirmAction(string message, bool includesTrash)
        {
            // A modal dialog built on each call and disposed on return; the result is true only
            // when the confirm button closed it.
            using (var dialog = new Form {
                Text = includesTrash ? "Papierkorb-Aktion bestätigen" : "Sortierung bestätigen",
                Font = Theme.Body, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Size = new Size(700, 320), MinimumSize = new Size(700, 320) })
            {
                Panel host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Theme.Surface2 };
                host.Paint += (s, e) => { e.Graphics.Clear(Theme.Surface2); using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, host.ClientSize.Width - 1, host.ClientSize.Height - 1); };
                TextBox detail = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
                                              Text = message, ScrollBars = ScrollBars.Vertical, AccessibleName = "Bestätigungstext", AccessibleDescription = "Nur Lesen. Strg+C zum Kopieren." };
                Theme.DarkReadonly(detail);
                host.Controls.Add(detail);
                // Right-to-left flow puts the first added button, confirm, at the far right, with
                // cancel to its left.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                                                                Padding = new Padding(10), BackColor = Color.Transparent };
                Button confirm = new Button {
                    Text = includesTrash ? "In den Papierkorb legen" : "Dateien sortieren",
                    AutoSize = true, DialogResult = DialogResult.OK
                };
                Button cancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(confirm);
                buttons.Controls.Add(cancel);
                dialog.Controls.Add(host);
                dialog.Controls.Add(buttons);
                // Esc and the close box both count as cancel.
                dialog.CancelButton = cancel;
                // Styles are applied on Shown, after the dialog's handles and layout exist, and
                // the confirm button is styled as dangerous when recycle-bin items are included.
                // The caret goes to the start with nothing selected, so the message is not shown
                // highlighted.
                dialog.Shown += delegate {
                    Theme.Apply(dialog);
                    Theme.Outline(cancel);
                    Theme.DarkReadonly(detail);
                    if (includesTrash) Theme.Dangerous(confirm); else Theme.Primary(confirm);
                    detail.SelectionLength = 0;
                    detail.SelectionStart = 0;
                };
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>Führt die markierten Zeilen aus – nach erneutem Scan und ausdrücklicher Bestätigung.</summary>
        void RunSelected()
        {
            // Only checked rows whose PlanItem is still marked ready count.
            List<PlanItem> selected = lvPlan.CheckedItems.Cast<ListViewItem>()
                .Select(i => i.Tag as PlanItem).Where(p => p != null && p.Ready).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Es ist nichts markiert. Zuerst 'Probelauf' starten und " +
                    "die gewünschten Zeilen abhaken.", "Ausführen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The folder is validated again, since the box may have changed after the preview.
            string folder = CheckFolder();
            if (folder == null) return;

            // Erneut scannen: die gezeigte Vorschau kann durch zwischenzeitliche Änderungen veraltet sein.
            Cursor = Cursors.WaitCursor;
            // The rescan runs synchronously on the UI thread with cloned rules; if it fails, a
            // message is shown and nothing runs.
            List<Rule> rules = st.Rules.Select(r => r.Clone()).ToList();
            PlanResult fresh;
            try { fresh = Planner.Plan(folder, rules, Opts(), DateTime.Now); }
            catch (Exception ex) { Cursor = Cursors.Default; MessageBox.Show(this, ex.Message, "Ausführen nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            finally { Cursor = Cursors.Default; }

            int before = selected.Count;
            // A selected row survives only if the rescan has a ready item with the same action,
            // the same source and target ignoring case, the same size and the same modification
            // time. Example: a download that grew from 10 to 12 MB after the preview fails the
            // size test and is dropped.
            selected = selected.Where(p => fresh.Items.Any(f =>
                           f.Ready && f.Action == p.Action &&
                           string.Equals(f.Source, p.Source, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(f.Target, p.Target, StringComparison.OrdinalIgnoreCase) &&
                           f.Length == p.Length && f.Modified == p.Modified)).ToList();
            if (selected.Count < before)
            {
                MessageBox.Show(this, (before - selected.Count) + " markierte Zeile(n) " +
                    "sind nicht mehr aktuell (Regel, Ordner oder Datei wurde verändert) und werden nicht " +
                    "ausgeführt. Der Probelauf wird neu erstellt.", "Ausführen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // When no row survives, a new preview is started instead of running anything.
                if (selected.Count == 0) { StartPlan(); return; }
            }

            // Everything that is not a move is counted as a recycle-bin action, both for the
            // message and for the dialog style.
            int moves = selected.Count(p => p.Action == RuleAction.Verschieben);
            int trash = selected.Count - moves;
            // The log path is fixed before confirmation so the dialog can name it, and the same
            // path goes to Executor.Apply.
            string logPath = Executor.NewLogPath(null);
            string message = "Jetzt " + moves + " Datei(en) verschieben" +
                (trash > 0 ? " und " + trash + " in den Papierkorb legen" : "") + "?\r\n\r\n" +
                "Nichts wird überschrieben oder dauerhaft gelöscht. Das Protokoll zum " +
                "Rückgängigmachen wird vorher geschrieben:\r\n" + logPath;
            if (!ConfirmAction(message, trash > 0)) return;

            Cursor = Cursors.WaitCursor;
            List<ApplyResult> results;
            // An exception from Apply is reported as an unwritable log with nothing changed;
            // failures of single files come back as results with Ok false instead.
            try { results = Executor.Apply(selected, logPath, (int)numWait.Value); }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, "Es wurde nichts verändert, weil das Protokoll nicht geschrieben werden " +
                    "konnte:\r\n" + ex.Message, "Ausführen nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally { Cursor = Cursors.Default; }

            int ok = results.Count(r => r.Ok);
            string text = ok + " von " + results.Count + " Aktionen ausgeführt.";
            // At most eight failures are listed, each as file name and error.
            List<string> failed = results.Where(r => !r.Ok).Take(8).Select(
                r => Path.GetFileName(r.Source) + ": " + r.Error).ToList();
            if (failed.Count > 0) text += "\r\n\r\nNicht ausgeführt:\r\n" + string.Join("\r\n", failed);
            text += "\r\n\r\nProtokoll: " + logPath +
                    "\r\nMit 'Rückgängig ...' lässt sich das zurücknehmen (Papierkorb: dort wiederherstellen).";
            MessageBox.Show(this, text, "Ausführen", MessageBoxButtons.OK,
                ok == results.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // The undo description gets the new log's age, and a fresh preview shows what is still
            // left to sort.
            RefreshUndoCaption();
            StartPlan();   // neuer Plan, damit man sieht, was noch offen ist
        }

        // ------------------------------------------------------------------ Rückgängig
        void UndoDialog()
        {
            // The dialog opens in the log folder if that exists, with the newest log's file name
            // preselected.
            string start = Directory.Exists(Executor.LogDir) ? Executor.LogDir : null;
            string latest = Executor.LatestLog(null);
            string selected;
            using (var dialog = new OpenFileDialog
            {
                Title = "Protokoll wählen",
                Filter = "Protokolle (*.tsv)|*.tsv",
                InitialDirectory = start
            })
            {
                dialog.FileName = latest != null ? Path.GetFileName(latest) : "";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selected = dialog.FileName;
            }

            List<UndoStep> steps;
            // Preview only reads the chosen log; an unreadable file ends here with its message.
            try { steps = Undoer.Preview(selected); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Protokoll nicht lesbar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (steps.Count == 0)
            {
                MessageBox.Show(this, "Das Protokoll enthält keine Aktionen.", "Rückgängig", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // One row per step: current place, place to return to, and either "bereit" or the
            // reason the step will be skipped.
            var rows = steps.Select(s => new[] { s.NewPath, s.OldPath, s.Possible ? "bereit" : "wird übersprungen: " + s.Reason }).ToList();
            int possibleCount = steps.Count(s => s.Possible);
            // When no step is possible, the list is still shown with an OK button only, and
            // nothing is undone.
            if (possibleCount == 0)
            {
                using (var info = new ListDialog("Rückgängig - nichts möglich",
                    "In diesem Protokoll lässt sich nichts zurücknehmen.",
                    new[] { "Aktueller Ort", "Zurück nach", "Status" }, new[] { 400, 400, 160 }, rows, "OK"))
                    info.ShowDialog(this);
                return;
            }

            using (var dialog = new ListDialog("Rückgängig - Vorschau",
                possibleCount + " von " + steps.Count + " Aktionen lassen sich zurücknehmen (in umgekehrter Reihenfolge). " +
                "Nichts wird überschrieben.",
                new[] { "Aktueller Ort", "Zurück nach", "Status" }, new[] { 400, 400, 160 }, rows, "Jetzt rückgängig machen"))
            {
                // Cancelling the preview leaves everything unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            }

            List<ApplyResult> results;
            // Undo is given the file path, not the steps shown above, which served only for the
            // preview.
            try { results = Undoer.Undo(selected); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Rückgängig nicht möglich: " + ex.Message, "Rückgängig", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            int ok = results.Count(r => r.Ok);
            MessageBox.Show(this, ok + " von " + results.Count + " Dateien zurückverschoben.",
                "Rückgängig", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshUndoCaption();
            // The preview is refreshed only if one was shown before.
            if (lastPlan != null) StartPlan();
        }

        // ------------------------------------------------------------------ Überwachung
        void BuildWatch(TabPage p)
        {
            // Fixed-height bar without wrapping: start or stop, pause, and the auto-run switch,
            // which is saved on every change.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(4, 6, 4, 2), WrapContents = false };
            Setup(btnWatch, "Überwachung starten", (s, e) => ToggleWatch());
            Setup(btnPause, "Pause", (s, e) => TogglePause());
            chkAuto.Text = "Automatisch ausführen";
            chkAuto.AutoSize = true;
            chkAuto.Margin = new Padding(12, 6, 0, 0);
            chkAuto.CheckedChanged += (s, e) => { st.AutoRun = chkAuto.Checked; SaveSettings(); };
            bar.Controls.AddRange(new Control[] { btnWatch, btnPause, chkAuto });

            var bar2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4, 2, 4, 2), WrapContents = false };
            var lblWait = new Label { Text = "Wartezeit, bis eine Datei als fertig gilt (Sekunden):", AutoSize = true, Margin = new Padding(0, 8, 4, 0) };
            numWait.Minimum = 1;
            numWait.Maximum = 600;
            // Default of 5 seconds; the constructor then loads the stored value clamped to 1 to
            // 600.
            numWait.Value = 5;
            numWait.Width = 70;
            numWait.AccessibleName = "Wartezeit in Sekunden";
            // Each change is saved at once. The watcher receives the value only when it is
            // created, while OnReady and the run path read the box each time.
            numWait.ValueChanged += (s, e) => { st.MinAgeSeconds = (int)numWait.Value; SaveSettings(); };
            chkTray.Text = "Beim Schließen im Infobereich weiterlaufen";
            chkTray.AutoSize = true;
            chkTray.Margin = new Padding(20, 6, 0, 0);
            chkTray.CheckedChanged += (s, e) => { st.MinimizeToTray = chkTray.Checked; SaveSettings(); };
            bar2.Controls.AddRange(new Control[] { lblWait, numWait, chkTray });

            watchInfo.Dock = DockStyle.Top;
            watchInfo.Height = 54;
            watchInfo.Padding = new Padding(6, 4, 6, 0);
            watchInfo.Text = "Aus. Neue Dateien im gewählten Ordner werden nach der Wartezeit geprüft. " +
                             "Ohne 'Automatisch ausführen' werden sie nur im Reiter 'Vorschau und Ausführen' vorgemerkt.";

            lvEvents.Dock = DockStyle.Fill;
            lvEvents.View = View.Details;
            lvEvents.FullRowSelect = true;
            lvEvents.GridLines = false;
            lvEvents.Columns.Add("Zeit", 90);
            lvEvents.Columns.Add("Ereignis", 900);
            lvEvents.AccessibleName = "Ereignisse der Überwachung";
            // Same docking order as on the rules page: the list is brought to the front so it
            // fills what the two bars and the info label leave.
            p.Controls.Add(lvEvents);
            p.Controls.Add(watchInfo);
            p.Controls.Add(bar2);
            p.Controls.Add(bar);
            lvEvents.BringToFront();
        }

        void Event(string text)
        {
            // Newest event first with a time of day; beyond 500 rows the oldest are removed from
            // the bottom.
            lvEvents.Items.Insert(0, new ListViewItem(new[] { DateTime.Now.ToString("HH:mm:ss"), text }));
            while (lvEvents.Items.Count > 500) lvEvents.Items.RemoveAt(lvEvents.Items.Count - 1);
        }

        void ToggleWatch()
        {
            // While a watcher exists, the button acts as a stop button.
            if (watcher != null) { StopWatch(); return; }
            string folder = CheckFolder();
            if (folder == null) return;
            // Both prompts default to No: starting with no enabled rule, and starting with
            // automatic execution on.
            if (!st.Rules.Any(r => r.Enabled))
            {
                if (MessageBox.Show(this, "Es ist keine Regel eingeschaltet. Die Überwachung würde nichts sortieren.\r\nTrotzdem starten?",
                    "Überwachung", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            if (chkAuto.Checked && MessageBox.Show(this, "'Automatisch ausführen' ist eingeschaltet: " +
                "Neue Dateien werden sofort nach den eingeschalteten Regeln verschoben (oder in den Papierkorb gelegt) und protokolliert.\r\n" +
                "Fortfahren?", "Überwachung",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // The watcher gets the checked folder and the current wait time.
                watcher = new FolderWatcher(folder, (int)numWait.Value);
                // Watcher events arrive off the UI thread and are posted into OnReady or the event
                // list. BeginInvoke throws once the window handle is gone, for example during
                // shutdown, and such events are then dropped.
                watcher.Ready += path => { try { BeginInvoke(new Action(() => OnReady(path))); } catch { } };
                watcher.Problem += m => { try { BeginInvoke(new Action(() => Event("Hinweis: " + m))); } catch { } };
                watcher.Start();
            }
            catch (Exception ex)
            {
                // A half-built watcher is disposed and the field cleared, so the buttons stay in
                // the stopped state.
                if (watcher != null) { watcher.Dispose(); watcher = null; }
                MessageBox.Show(this, "Die Überwachung konnte nicht gestartet werden: " + ex.Message,
                    "Überwachung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Retry counts start fresh for each watch session.
            retries.Clear();
            Event("Überwachung gestartet: " + folder + (chkAuto.Checked ? " (automatisch)" : " (nur vormerken)"));
            UpdateButtons();
        }

        void StopWatch()
        {
            // Disposing the session log here means the next watch session with auto-run writes a
            // new log.
            if (watcher != null) { watcher.Dispose(); watcher = null; }
            if (sessionLog != null) { sessionLog.Dispose(); sessionLog = null; }
            Event("Überwachung beendet.");
            UpdateButtons();
        }

        void TogglePause()
        {
            // Without a running watcher the pause button and the tray's pause item do nothing.
            if (watcher == null) return;
            // While Paused is set, OnReady drops every notification, including ones posted before
            // the pause but handled after it; a later preview still finds those files.
            watcher.Paused = !watcher.Paused;
            Event(watcher.Paused ? "Pause: neue Dateien werden nicht vorgemerkt." : "Überwachung läuft weiter.");
            UpdateButtons();
        }

        void OnReady(string path)
        {
            // Notifications that arrive after a stop or during a pause are dropped.
            if (watcher == null || watcher.Paused) return;
            string name = Path.GetFileName(path);
            // Unfinished-download and ignored names are skipped without an event line.
            if (Unfinished.IsUnfinishedName(name) || Unfinished.IsIgnoredName(name)) return;
            // The folder comes from the settings, not from the box; an invalid stored folder turns
            // the notification into a no-op.
            string folder = Guard.SourceError(st.Folder) == null ? Guard.Normalize(st.Folder) : null;
            if (folder == null) return;

            // Unlike StartPlan, only enabled rules that pass Validate are used, so a disabled or
            // invalid rule never acts on watched files.
            List<Rule> usable = st.Rules.Where(r => r.Enabled && r.Validate() == null).ToList();
            PlanOptions opts = Opts();
            PlanItem pi;
            // Plans only this one file; an exception becomes an event line and nothing else
            // happens.
            try { pi = Planner.PlanOne(folder, path, usable, opts, DateTime.Now, new HashSet<string>(StringComparer.OrdinalIgnoreCase), null); }
            catch (Exception ex) { Event("Fehler bei " + name + ": " + ex.Message); return; }

            // A null result produces neither an event nor an action.
            if (pi == null) return;

            if (!pi.Ready)
            {
                // Nur vorübergehend blockierte Dateien noch einmal versuchen, höchstens sechsmal je Pfad.
                int n;
                // n stays 0 for a path seen for the first time.
                retries.TryGetValue(path, out n);
                // Only reasons starting with the locked or too-new texts are retried. Example: a
                // locked file is handed back with counts 1, 2, up to 6; on the seventh blocked
                // notification n is 6, and the file is logged as skipped. Any other reason is
                // logged at once.
                if (pi.Reason != null && (pi.Reason.StartsWith("Datei ist gesperrt") || pi.Reason.StartsWith("Datei ist zu neu")) && n < 6)
                {
                    retries[path] = n + 1;
                    watcher.Enqueue(path);
                    return;
                }
                Event("Übersprungen: " + name + " (" + pi.Reason + ")");
                return;
            }
            // A ready file no longer needs a retry count.
            retries.Remove(path);

            // The auto-run box is read at each notification, so switching it during a watch takes
            // effect with the next file.
            if (chkAuto.Checked)
            {
                try
                {
                    // The session log is created with the first automatic action and kept for the
                    // rest of the session.
                    if (sessionLog == null)
                    {
                        sessionLogPath = Executor.NewLogPath(null);
                        sessionLog = new LogWriter(sessionLogPath);
                    }
                    // Applies this single item into the shared session log; a failed result
                    // becomes an event line, and an exception is caught below so later files are
                    // still handled.
                    ApplyResult r = Executor.ApplyOne(pi, sessionLog, (int)numWait.Value, DateTime.Now);
                    if (r.Ok) Event((pi.Action == RuleAction.Papierkorb ? "In den Papierkorb: " : "Verschoben: ") + name +
                        (pi.Action == RuleAction.Papierkorb ? "" : " -> " + r.Target) + "  (Regel: " + pi.RuleName + ")");
                    else Event("Nicht ausgeführt: " + name + " (" + r.Error + ")");
                }
                catch (Exception ex) { Event("Fehler bei " + name + ": " + ex.Message); }
            }
            else
            {
                // Note-only mode: lastPlan keeps one entry per source path, the newest replacing
                // any earlier one.
                if (lastPlan == null) lastPlan = new PlanResult();
                lastPlan.Items.RemoveAll(x => string.Equals(x.Source, pi.Source, StringComparison.OrdinalIgnoreCase));
                lastPlan.Items.Add(pi);
                // The file's old row goes; the new row is added at the bottom and checked under
                // suppress, so a later run picks it up once without the user marking it.
                suppress = true;
                foreach (ListViewItem old in lvPlan.Items.Cast<ListViewItem>().Where(i => i.Tag is PlanItem &&
                         string.Equals(((PlanItem)i.Tag).Source, pi.Source, StringComparison.OrdinalIgnoreCase)).ToList())
                    lvPlan.Items.Remove(old);
                AddPlanRow(pi);
                lvPlan.Items[lvPlan.Items.Count - 1].Checked = true;
                suppress = false;
                Event("Vorgemerkt: " + name + " -> " + (pi.Action == RuleAction.Papierkorb ? "Papierkorb" : pi.Target) +
                      "  (Regel: " + pi.RuleName + ")");
                // planInfo switches from the preview summary to the ready count of lastPlan.
                planInfo.Text = lastPlan.ReadyCount + " Datei(en) bereit.";
            }
        }

        // ------------------------------------------------------------------ Schalter
        void UpdateButtons()
        {
            // The action buttons depend only on busy; the folder fields and watch controls depend
            // on whether a watcher exists.
            btnPlan.Enabled = !busy;
            btnRun.Enabled = !busy;
            btnMark.Enabled = !busy;
            btnUndo.Enabled = !busy;

            // The folder cannot be changed while watching, since OnReady plans against the stored
            // folder.
            btnBrowse.Enabled = watcher == null;
            txtFolder.Enabled = watcher == null;
            btnWatch.Text = watcher == null ? "Überwachung starten" : "Überwachung beenden";
            btnPause.Enabled = watcher != null;
            btnPause.Text = watcher != null && watcher.Paused ? "Fortsetzen" : "Pause";
            miPause.Text = watcher != null && watcher.Paused ? "Überwachung fortsetzen" : "Überwachung pausieren";
            miPause.Enabled = watcher != null;

            // The info line shows stopped, paused, or running with the folder and the auto-run
            // mode.
            watchInfo.Text = watcher == null
                ? "Aus. Neue Dateien im gewählten Ordner werden nach der Wartezeit geprüft. " +
                  "Ohne 'Automatisch ausführen' werden sie nur im Reiter 'Vorschau und Ausführen' vorgemerkt."
                : watcher.Paused ? "Pausiert."
                : "Läuft: " + st.Folder + (chkAuto.Checked ? " (Dateien werden automatisch sortiert)" : " (Dateien werden nur vorgemerkt)");
        }

        void Browse()
        {
            // The dialog starts at the current box text; the chosen path is stored without
            // validation, which CheckFolder does later.
            using (var dialog = new FolderBrowserDialog { Description = "Ordner zum Sortieren wählen", SelectedPath = txtFolder.Text })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                txtFolder.Text = dialog.SelectedPath;
                st.Folder = dialog.SelectedPath;
                SaveSettings();
            }
        }

        void ShowFromTray()
        {
            // The tray icon is visible only while the window is hidden; it goes away once the
            // window is shown again.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            notify.Visible = false;
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user with the tray option set hides the window instead, unless the
            // tray's quit item set exiting. Closing for other reasons, such as a system shutdown,
            // skips this and the prompt below.
            if (!exiting && st.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                notify.Visible = true;
                // The balloon appears only on the first hide of the session.
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    notify.ShowBalloonTip(3000, "DW Ordnungshüter",
                        "Läuft weiter im Infobereich. Rechtsklick auf das Symbol: Öffnen, Pause, Beenden.", ToolTipIcon.Info);
                }
                return;
            }
            // Closing by the user while a watcher runs asks first, with No as default.
            if (watcher != null && !exiting && e.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "Die Überwachung läuft noch. Programm wirklich beenden?",
                    "DW Ordnungshüter", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Final shutdown: the trimmed box text is saved as the folder, then the watcher, the
            // session log and the tray icon are released.
            st.Folder = txtFolder.Text.Trim();
            SaveSettings();
            if (watcher != null) { watcher.Dispose(); watcher = null; }
            if (sessionLog != null) { sessionLog.Dispose(); sessionLog = null; }
            notify.Visible = false;
            notify.Dispose();
        }
    }
}
