using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace MelnoZo
{
    public class MainForm : Form
    {
        readonly TextBox txtFolder = new TextBox();
        readonly Button btnBrowse = new Button();
        readonly Button btnHelp = new Button();
        readonly TabControl tabs = new TabControl();

        readonly Label status = new Label();

        readonly ListView lvRules = new ListView();
        readonly Button btnNew = new Button();
        readonly Button btnEdit = new Button();
        readonly Button btnDel = new Button();
        readonly Button btnUp = new Button();
        readonly Button btnDown = new Button();
        readonly Button btnDefaults = new Button();

        readonly ListView lvPlan = new ListView();
        readonly Button btnPlan = new Button();
        readonly Button btnRun = new Button();
        readonly Button btnMark = new Button();
        readonly Button btnUndo = new Button();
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
        readonly MenuItem miPause = new MenuItem();

        Settings st;
        PlanResult lastPlan;
        FolderWatcher watcher;
        LogWriter sessionLog;
        string sessionLogPath;
        bool suppress;
        bool busy;
        bool exiting;
        readonly Dictionary<string, int> retries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        bool trayHintShown;

        public MainForm()
        {
            Shown += delegate
            {
                Theme.Apply(this);
                foreach (Button b in new Button[] { btnBrowse, btnHelp, btnNew, btnEdit, btnUp, btnDown,
                    btnDefaults, btnPlan, btnMark, btnUndo, btnWatch, btnPause })
                    Theme.Outline(b);
                Theme.Primary(btnRun);
                Theme.DangerOutline(btnDel);
                planVolume.ForeColor = Theme.Gold;
            };
            st = Settings.Load(Settings.DefaultPath);
            Text = "DW Ordnungshüter 1.1.1";
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(900, 560);
            Size = new Size(1150, 700);
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(8, 8, 8, 2),
                WrapContents = false
            };
            Label lblFolder = new Label { Text = "Ordner:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
            txtFolder.Width = 520;
            txtFolder.AccessibleName = "Zu sortierender Ordner";
            txtFolder.Text = st.Folder;
            txtFolder.Leave += delegate
            {
                if (st.Folder != txtFolder.Text.Trim())
                {
                    st.Folder = txtFolder.Text.Trim();
                    SaveSettings();
                }
            };
            Setup(btnBrowse, "Ordner wählen ...", delegate { Browse(); });
            Setup(btnHelp, "Hilfe", delegate
            {
                using (TextDialog d = new TextDialog("DW Ordnungshüter - Hilfe", "DW Ordnungshüter - Nutzung\n\nGRUNDSATZ\n- Die mitgelieferten Regeln sind beim ersten Start AUS. Es passiert nichts, bis Sie Regeln einschalten und ausdrücklich ausführen.\n- Dateien werden nur verschoben oder in den Papierkorb gelegt, nie dauerhaft gelöscht und nie überschrieben.\n\nORDNER\n- Vorbelegt ist Ihr Downloads-Ordner. 'Ordner wählen ...' wählt einen anderen. Ganze Laufwerke und Systemordner (Windows, Programme, ProgramData) werden nicht bearbeitet. Es werden nur Dateien direkt im Ordner behandelt, keine Unterordner.\n\nREGELN (Reiter 'Regeln')\n- Eine Regel hat Bedingungen und eine Aktion. Alle angegebenen Bedingungen müssen zutreffen: Dateiendungen (zum Beispiel 'pdf, docx'), Namensmuster, Größe (MB) und Alter in Tagen (nach Änderungs- oder Erstelldatum).\n- Namensmuster: Ohne * und ? bedeutet es 'Name enthält'. Mit * (beliebig viele Zeichen) und ? (ein Zeichen) muss der ganze Name passen, zum Beispiel 'Scan*.pdf'. Mehrere Muster mit Semikolon trennen. Groß-/Kleinschreibung spielt keine Rolle.\n- Eine Regel ohne jede Bedingung wird abgelehnt, weil sie auf alle Dateien passen würde.\n- Aktion 'Verschieben': Zielordner relativ zum gewählten Ordner (zum Beispiel Sortiert\\Bilder) oder absolut. Platzhalter: {Jahr}, {Monat} (aus dem Änderungsdatum der Datei) und {Endung}.\n- Aktion 'Papierkorb': Die Datei kommt in den Windows-Papierkorb und lässt sich dort wiederherstellen.\n- Es gilt die erste eingeschaltete Regel, die passt. Die Reihenfolge lässt sich ändern.\n- Der Haken vor einer Regel schaltet sie ein oder aus.\n\nVORSCHAU UND AUSFÜHREN (Reiter 'Vorschau und Ausführen')\n- 'Probelauf' zeigt, was geschehen würde, ohne etwas zu ändern. Übersprungene Dateien stehen mit Grund in der Liste: unfertige Downloads (.crdownload, .part, .tmp, .download, .partial, .opdownload), gesperrte oder gerade geänderte Dateien.\n- Zeilen abhaken und 'Ausgewählte ausführen' klicken. Das Protokoll wird vor jeder Aktion geschrieben (%LOCALAPPDATA%\\MelnoZo\\Protokolle).\n- Existiert der Zielname schon, wird ' (2)', ' (3)' ... angehängt.\n- 'Rückgängig ...' wählt ein Protokoll (das letzte ist vorbelegt), zeigt eine Vorschau und verschiebt Dateien zurück, wenn der alte Name frei ist. Dateien im Papierkorb stellen Sie dort wieder her.\n\nÜBERWACHUNG (Reiter 'Überwachung')\n- 'Überwachung starten' beobachtet den gewählten Ordner. Neue Dateien werden erst geprüft, wenn ihre Größe einige Sekunden unverändert ist.\n- Ohne Haken bei 'Automatisch ausführen' werden passende Dateien nur im Reiter 'Vorschau und Ausführen' vorgemerkt. Mit Haken werden sie sofort nach den eingeschalteten Regeln sortiert und protokolliert.\n- 'Pause' hält die Überwachung an; währenddessen ankommende Dateien werden nicht vorgemerkt (ein Probelauf findet sie trotzdem).\n- Die Überwachung läuft nur, solange das Programm geöffnet ist. Mit 'Beim Schließen im Infobereich weiterlaufen' bleibt es als Symbol neben der Uhr (Rechtsklick: Öffnen, Pause, Beenden).\n\nKOMMANDOZEILE\n  MelnoZo.exe --probelauf <Ordner> [--alle-regeln]\n  MelnoZo.exe --help\n  MelnoZo.exe --version\nDie Kommandozeile zeigt nur die Vorschau und ändert nichts. --alle-regeln nimmt auch ausgeschaltete Regeln in die Vorschau.\n\nHINWEISE\n- Verschobene Dateien brechen Verknüpfungen und Verweise, die auf den alten Ort zeigen.\n- Lokal, ohne Netzwerk, ohne Telemetrie. Es werden nur Name, Typ, Datum und Größe der Dateien verwendet, nie der Inhalt.\n\nLizenz: MIT. Keine Gewährleistung.\nKontakt: https://vendor.example/"))
                    d.ShowDialog(this);
            });
            bar.Controls.AddRange(new Control[] { lblFolder, txtFolder, btnBrowse, btnHelp });

            status.Dock = DockStyle.Bottom;
            status.Height = 26;
            status.Padding = new Padding(8, 4, 0, 0);
            status.Text = "Die Regeln sind zunächst ausgeschaltet. Es wird nichts verändert, bevor Sie ausdrücklich ausführen.";

            tabs.Dock = DockStyle.Fill;
            TabPage pRules = new TabPage("Regeln");
            TabPage pPlan = new TabPage("Vorschau und Ausführen");
            TabPage pWatch = new TabPage("Überwachung");
            tabs.TabPages.AddRange(new TabPage[] { pRules, pPlan, pWatch });

            BuildRules(pRules);
            BuildPlan(pPlan);
            BuildWatch(pWatch);

            Controls.Add(tabs);
            Controls.Add(status);
            Controls.Add(bar);
            tabs.BringToFront();

            // Tray icon.
            ContextMenu menu = new ContextMenu();
            MenuItem miOpen = new MenuItem("Öffnen");
            miOpen.Click += delegate { ShowFromTray(); };
            miPause.Text = "Überwachung pausieren";
            miPause.Click += delegate { TogglePause(); };
            MenuItem miExit = new MenuItem("Beenden");
            miExit.Click += delegate { exiting = true; Close(); };
            menu.MenuItems.AddRange(new MenuItem[] { miOpen, miPause, new MenuItem("-"), miExit });
            notify.ContextMenu = menu;
            notify.Text = "DW Ordnungshüter";
            notify.Icon = Icon ?? SystemIcons.Application;
            notify.DoubleClick += delegate { ShowFromTray(); };

            FillRules();
            chkAuto.Checked = st.AutoRun;
            chkTray.Checked = st.MinimizeToTray;
            numWait.Value = Math.Max(1, Math.Min(600, st.MinAgeSeconds));
            UpdateButtons();
            RefreshUndoCaption();

            FormClosing += OnClosing;
            Shown += delegate
            {
                if (splitPlan.Height >= 340)
                {
                    splitPlan.SplitterDistance = 160;
                    splitPlan.Panel1MinSize = 150;
                    splitPlan.Panel2MinSize = 180;
                    splitPlan.SplitterDistance = Math.Max(150, Math.Min(200, splitPlan.Height - 180));
                }
            };
        }

        static void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(0, 0, 6, 0);
            b.Padding = new Padding(8, 2, 8, 2);
            b.Click += click;
        }

        void SaveSettings()
        {
            try { st.Save(Settings.DefaultPath); }
            catch (Exception ex) { status.Text = "Einstellungen konnten nicht gespeichert werden: " + ex.Message; }
        }

        // ------------------------------------------------------------ Rules tab

        void BuildRules(TabPage p)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 4, 4, 2), WrapContents = true };
            Setup(btnNew, "Neue Regel ...", delegate { NewRule(); });
            Setup(btnEdit, "Bearbeiten ...", delegate { EditRule(); });
            Setup(btnDel, "Regel löschen", delegate { DeleteRule(); });
            Setup(btnUp, "Nach oben", delegate { MoveRule(-1); });
            Setup(btnDown, "Nach unten", delegate { MoveRule(1); });
            Setup(btnDefaults, "Standardregeln ergänzen", delegate { AddDefaults(); });
            foreach (Button b in new Button[] { btnNew, btnEdit, btnDel, btnUp, btnDown, btnDefaults })
            { b.Padding = new Padding(6, 1, 6, 1); b.Margin = new Padding(0, 0, 4, 0); }
            bar.Controls.AddRange(new Control[] { btnNew, btnEdit, btnDel, btnUp, btnDown, btnDefaults });

            lvRules.Dock = DockStyle.Fill;
            lvRules.View = View.Details;
            lvRules.FullRowSelect = true;
            lvRules.GridLines = true;
            lvRules.CheckBoxes = true;
            lvRules.HideSelection = false;
            lvRules.MultiSelect = false;
            lvRules.Columns.Add("Regel (Haken = eingeschaltet)", 330);
            lvRules.Columns.Add("Bedingungen", 400);
            lvRules.Columns.Add("Aktion", 300);
            lvRules.AccessibleName = "Regeln";
            lvRules.ItemChecked += delegate(object s, ItemCheckedEventArgs e) { RuleChecked(e.Item); };
            lvRules.DoubleClick += delegate { EditRule(); };

            Label note = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Padding = new Padding(6, 4, 6, 0),
                Text = "Es gilt die erste eingeschaltete Regel, die auf eine Datei passt. Alle Standardregeln sind zunächst ausgeschaltet."
            };
            p.Controls.Add(lvRules);
            p.Controls.Add(note);
            p.Controls.Add(bar);
            lvRules.BringToFront();
        }

        void FillRules()
        {
            suppress = true;
            lvRules.BeginUpdate();
            lvRules.Items.Clear();
            foreach (Rule r in st.Rules)
            {
                ListViewItem it = new ListViewItem(r.Name) { Checked = r.Enabled, Tag = r };
                it.SubItems.Add(r.Describe());
                it.SubItems.Add(r.DescribeAction());
                if (!r.Enabled) it.ForeColor = Theme.Muted;
                else if (r.Validate() != null) it.ForeColor = Theme.Danger;
                else it.ForeColor = Theme.Text;
                it.BackColor = lvRules.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2;
                lvRules.Items.Add(it);
            }
            lvRules.EndUpdate();
            suppress = false;
            RefreshPlanRulesSummary();
        }

        void RuleChecked(ListViewItem it)
        {
            if (suppress) return;
            Rule r = it.Tag as Rule;
            if (r == null) return;
            if (it.Checked)
            {
                string problem = r.Validate();
                if (problem != null)
                {
                    suppress = true;
                    it.Checked = false;
                    suppress = false;
                    MessageBox.Show(this, "Diese Regel lässt sich nicht einschalten:\r\n" + problem, "Regel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            r.Enabled = it.Checked;
            SaveSettings();
        }

        Rule SelectedRule()
        {
            return lvRules.SelectedItems.Count == 0 ? null : lvRules.SelectedItems[0].Tag as Rule;
        }

        string BaseFolder()
        {
            return string.IsNullOrWhiteSpace(txtFolder.Text) ? Known.Downloads() : txtFolder.Text.Trim();
        }

        void NewRule()
        {
            using (RuleDialog d = new RuleDialog(null, BaseFolder()))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                st.Rules.Add(d.Result);
                SaveSettings();
                FillRules();
            }
        }

        void EditRule()
        {
            Rule r = SelectedRule();
            if (r == null) return;
            using (RuleDialog d = new RuleDialog(r, BaseFolder()))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                int i = st.Rules.IndexOf(r);
                st.Rules[i] = d.Result;
                SaveSettings();
                FillRules();
                if (i >= 0 && i < lvRules.Items.Count) lvRules.Items[i].Selected = true;
            }
        }

        void DeleteRule()
        {
            Rule r = SelectedRule();
            if (r == null) return;
            if (MessageBox.Show(this, "Möchten Sie die Regel \"" + r.Name + "\" wirklich unwiderruflich löschen?",
                    "Regel löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            st.Rules.Remove(r);
            SaveSettings();
            FillRules();
        }

        void MoveRule(int dir)
        {
            Rule r = SelectedRule();
            if (r == null) return;
            int i = st.Rules.IndexOf(r);
            int j = i + dir;
            if (j < 0 || j >= st.Rules.Count) return;
            st.Rules.RemoveAt(i);
            st.Rules.Insert(j, r);
            SaveSettings();
            FillRules();
            lvRules.Items[j].Selected = true;
        }

        void AddDefaults()
        {
            int added = 0;
            foreach (Rule d in Settings.DefaultRules())
            {
                if (st.Rules.Any(r => string.Equals(r.Name, d.Name, StringComparison.OrdinalIgnoreCase))) continue;
                st.Rules.Add(d);
                added++;
            }
            SaveSettings();
            FillRules();
            status.Text = added + " Standardregel(n) ergänzt (ausgeschaltet).";
        }

        // ------------------------------------------------------------ Plan tab

        void BuildPlan(TabPage p)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 6, 4, 2), WrapContents = true };
            Setup(btnPlan, "Probelauf (Vorschau)", delegate { StartPlan(); });
            Setup(btnMark, "Alle bereiten markieren", delegate { MarkAll(); });
            Setup(btnRun, "Ausgewählte ausführen ...", delegate { RunSelected(); });
            Setup(btnUndo, "Letzte Sortierung rückgängig machen", delegate { UndoDialog(); });
            bar.Controls.AddRange(new Control[] { btnPlan, btnMark, btnRun, btnUndo });

            Label note = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(6, 4, 6, 0),
                Text = "Vorschau-Modus — keine Dateien werden verschoben, bevor Sie ausdrücklich ausführen.",
                ForeColor = Theme.Warning
            };
            planRulesSummary.Dock = DockStyle.Top;
            planRulesSummary.Height = 40;
            planRulesSummary.Padding = new Padding(6, 4, 6, 0);

            planVolume.Dock = DockStyle.Top;
            planVolume.Height = 34;
            planVolume.Padding = new Padding(6, 2, 6, 0);
            planVolume.Font = new Font(Theme.Heading.FontFamily, 16f, FontStyle.Bold);
            planVolume.Text = "Zu sortieren: noch kein Probelauf";

            planInfo.Dock = DockStyle.Fill;
            planInfo.Padding = new Padding(6, 4, 6, 0);

            splitPlan.Dock = DockStyle.Fill;
            splitPlan.Orientation = Orientation.Horizontal;
            splitPlan.Panel1.Controls.Add(planInfo);
            splitPlan.Panel1.Controls.Add(planRulesSummary);
            splitPlan.Panel1.Controls.Add(planVolume);
            splitPlan.Panel1.Controls.Add(note);
            splitPlan.Panel1.Controls.Add(bar);

            lvPlan.Dock = DockStyle.Fill;
            lvPlan.View = View.Details;
            lvPlan.FullRowSelect = true;
            lvPlan.GridLines = true;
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
            lvPlan.ItemCheck += delegate(object s, ItemCheckEventArgs e)
            {
                if (suppress) return;
                PlanItem pi = lvPlan.Items[e.Index].Tag as PlanItem;
                if (pi == null || !pi.Ready) e.NewValue = CheckState.Unchecked;
            };
            splitPlan.Panel2.Controls.Add(lvPlan);
            p.Controls.Add(splitPlan);
        }

        static string FormatBytes(long n)
        {
            if (n >= (long)1024 * 1024 * 1024) return (n / 1073741824.0).ToString("F1") + " GB";
            if (n >= 1024 * 1024) return (n / 1048576.0).ToString("F1") + " MB";
            return (n / 1024.0).ToString("F0") + " KB";
        }

        void RefreshUndoCaption()
        {
            string text = "Letzte Sortierung rückgängig machen";
            try
            {
                string log = Executor.LatestLog();
                if (log != null && File.Exists(log))
                {
                    int min = (int)Math.Max(0, (DateTime.Now - File.GetLastWriteTime(log)).TotalMinutes);
                    text += " (vor " + min + " Min)";
                }
            }
            catch { }
            btnUndo.Text = text;
        }

        void RefreshPlanRulesSummary()
        {
            List<string> enabled = st.Rules.Where(r => r.Enabled).Select(r => r.Name).ToList();
            planRulesSummary.Text = enabled.Count == 0
                ? "Eingeschaltete Regeln: keine"
                : "Eingeschaltete Regeln: " + string.Join(", ", enabled);
        }

        string CheckFolder()
        {
            string err = Guard.SourceError(txtFolder.Text);
            if (err != null)
            {
                MessageBox.Show(this, err, "Ordner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            string folder = Guard.Normalize(txtFolder.Text);
            if (st.Folder != folder)
            {
                st.Folder = folder;
                SaveSettings();
            }
            return folder;
        }

        PlanOptions Opts()
        {
            return new PlanOptions { MinAgeSeconds = (int)numWait.Value };
        }

        void StartPlan()
        {
            string folder = CheckFolder();
            if (folder == null) return;
            List<Rule> rules = st.Rules.Select(r => r.Clone()).ToList();
            PlanOptions opts = Opts();
            busy = true;
            UpdateButtons();
            Cursor = Cursors.WaitCursor;
            status.Text = "Prüfe " + folder + " ...";
            Task.Run(() => Planner.Plan(folder, rules, opts, DateTime.Now)).ContinueWith(t =>
            {
                BeginInvoke(new Action(() =>
                {
                    busy = false;
                    Cursor = Cursors.Default;
                    if (t.IsFaulted)
                    {
                        UpdateButtons();
                        string msg = t.Exception.GetBaseException().Message;
                        status.Text = "Fehler: " + msg;
                        MessageBox.Show(this, msg, "Probelauf nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    lastPlan = t.Result;
                    FillPlan();
                    UpdateButtons();
                    planVolume.Text = "Zu sortieren: " + FormatBytes((from i in lastPlan.Items where i.Ready select i.Length).Sum());
                    string summary = Summary.Text(lastPlan);
                    if (!st.Rules.Any(r => r.Enabled))
                        summary += " Es ist keine Regel eingeschaltet (Reiter 'Regeln').";
                    status.Text = summary;
                    planInfo.Text = summary;
                    int skipped = lastPlan.Items.Count(i => !i.Ready);
                    planInfo.ForeColor = skipped > 0 ? Theme.Warning : Theme.Success;
                    tabs.SelectedIndex = 1;
                }));
            });
        }

        void FillPlan()
        {
            suppress = true;
            lvPlan.BeginUpdate();
            lvPlan.Items.Clear();
            if (lastPlan != null)
            {
                // Riskier rows first: trash and system folders stand out.
                foreach (PlanItem pi in lastPlan.Items.OrderByDescending(RiskLevel).ThenBy(i => i.Name))
                    AddPlanRow(pi);
            }
            lvPlan.EndUpdate();
            suppress = false;
        }

        void AddPlanRow(PlanItem pi)
        {
            ListViewItem it = new ListViewItem(pi.Name);
            it.SubItems.Add(FormatBytes(pi.Length));
            it.SubItems.Add(pi.RuleName);
            it.SubItems.Add(pi.Ready ? "→  " + pi.Target : "");
            it.SubItems.Add(RiskLevel(pi) == 3 ? "⚠ Systemordner"
                : pi.Action == RuleAction.Papierkorb ? "⚠ Papierkorb"
                : pi.Renamed ? "⚠ Namenskonflikt" : "Verschieben");
            it.SubItems.Add(pi.StatusText);
            it.Tag = pi;
            it.BackColor = lvPlan.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2;
            if (RiskLevel(pi) == 3 || pi.Action == RuleAction.Papierkorb) it.ForeColor = Theme.Warning;
            else if (pi.Renamed) it.ForeColor = Theme.Danger;
            else if (!pi.Ready) it.ForeColor = Theme.Warning;
            else it.ForeColor = Theme.Text;
            lvPlan.Items.Add(it);
        }

        static int RiskLevel(PlanItem pi)
        {
            if (pi.StatusText != null && pi.StatusText.IndexOf("System", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (pi.Action == RuleAction.Papierkorb) return 2;
            if (pi.Renamed) return 1;
            return 0;
        }

        void MarkAll()
        {
            suppress = true;
            foreach (ListViewItem it in lvPlan.Items)
            {
                PlanItem pi = it.Tag as PlanItem;
                it.Checked = pi != null && pi.Ready;
            }
            suppress = false;
        }

        /// <summary>
        /// Explicit confirmation with a scrollable detail list. Used also for trash plans.
        /// </summary>
        bool ConfirmAction(string message, bool includesTrash)
        {
            using (Form dialog = new Form
            {
                Text = includesTrash ? "Papierkorb-Aktion bestätigen" : "Sortierung bestätigen",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Size = new Size(680, 310),
                MinimumSize = new Size(680, 310)
            })
            {
                TextBox detail = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    Dock = DockStyle.Fill,
                    Text = message,
                    ScrollBars = ScrollBars.Vertical,
                    Margin = new Padding(12)
                };
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 56,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(10)
                };
                Button confirm = new Button { Text = includesTrash ? "In den Papierkorb legen" : "Dateien sortieren", AutoSize = true, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(confirm);
                buttons.Controls.Add(cancel);
                dialog.Controls.Add(detail);
                dialog.Controls.Add(buttons);
                dialog.CancelButton = cancel;
                dialog.Shown += delegate
                {
                    Theme.Apply(dialog);
                    Theme.Outline(cancel);
                    if (includesTrash) Theme.Dangerous(confirm); else Theme.Primary(confirm);
                    detail.SelectionLength = 0;
                };
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        void RunSelected()
        {
            List<PlanItem> chosen = lvPlan.CheckedItems.Cast<ListViewItem>()
                .Select(i => i.Tag as PlanItem).Where(p => p != null && p.Ready).ToList();
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "Es ist nichts markiert. Zuerst 'Probelauf' starten und die gewünschten Zeilen abhaken.",
                    "Ausführen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int moves = chosen.Count(p => p.Action == RuleAction.Verschieben);
            int trashes = chosen.Count - moves;

            string log = Executor.NewLogPath();
            string msg = "Jetzt " + moves + " Datei(en) verschieben" +
                         (trashes > 0 ? " und " + trashes + " in den Papierkorb legen" : "") +
                         "?\r\n\r\nNichts wird überschrieben oder dauerhaft gelöscht. " +
                         "Das Protokoll zum Rückgängigmachen wird vorher geschrieben:\r\n" + log;
            if (!ConfirmAction(msg, trashes > 0)) return;

            Cursor = Cursors.WaitCursor;
            List<ApplyResult> results;
            try { results = Executor.Apply(chosen, log, (int)numWait.Value); }
            finally { Cursor = Cursors.Default; }

            int ok = results.Count(r => r.Ok);
            string report = ok + " von " + results.Count + " Aktionen ausgeführt.";
            var failed = results.Where(r => !r.Ok).Take(8).Select(r => Path.GetFileName(r.Source) + ": " + r.Error).ToList();
            if (failed.Count > 0) report += "\r\n\r\nNicht ausgeführt:\r\n" + string.Join("\r\n", failed);
            report += "\r\n\r\nProtokoll: " + log + "\r\nMit 'Rückgängig ...' lässt sich das zurücknehmen (Papierkorb: dort wiederherstellen).";
            MessageBox.Show(this, report, "Ausführen", MessageBoxButtons.OK,
                ok == results.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            RefreshUndoCaption();
            StartPlan();
        }

        void UndoDialog()
        {
            string start = Directory.Exists(Executor.LogDir) ? Executor.LogDir : null;
            string last = Executor.LatestLog();
            string log;
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Protokoll wählen";
                d.Filter = "Protokolle (*.tsv)|*.tsv";
                d.InitialDirectory = start;
                d.FileName = last == null ? "" : Path.GetFileName(last);
                if (d.ShowDialog(this) != DialogResult.OK) return;
                log = d.FileName;
            }

            List<UndoStep> steps;
            try { steps = Undoer.Preview(log); }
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
            List<string[]> rows = (from s in steps
                                   select new[] { s.NewPath, s.OldPath,
                                       s.Possible ? "bereit" : "wird übersprungen: " + s.Reason }).ToList();
            int possible = steps.Count(s => s.Possible);
            if (possible == 0)
            {
                using (ListDialog nothing = new ListDialog("Rückgängig - nichts möglich",
                        "In diesem Protokoll lässt sich nichts zurücknehmen.",
                        new[] { "Aktueller Ort", "Zurück nach", "Status" }, new[] { 400, 400, 160 }, rows, "OK"))
                    nothing.ShowDialog(this);
                return;
            }
            using (ListDialog preview = new ListDialog("Rückgängig - Vorschau",
                    possible + " von " + steps.Count + " Aktionen lassen sich zurücknehmen (in umgekehrter Reihenfolge). Nichts wird überschrieben.",
                    new[] { "Aktueller Ort", "Zurück nach", "Status" }, new[] { 400, 400, 160 }, rows, "Jetzt rückgängig machen"))
                if (preview.ShowDialog(this) != DialogResult.OK) return;

            var results = Undoer.Undo(log);
            int ok = results.Count(r => r.Ok);
            MessageBox.Show(this, ok + " von " + results.Count + " Dateien zurückverschoben.",
                "Rückgängig", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshUndoCaption();
            if (lastPlan != null) StartPlan();
        }

        // ---------------------------------------------------------- Watch tab

        void BuildWatch(TabPage p)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(4, 6, 4, 2), WrapContents = false };
            Setup(btnWatch, "Überwachung starten", delegate { ToggleWatch(); });
            Setup(btnPause, "Pause", delegate { TogglePause(); });
            chkAuto.Text = "Automatisch ausführen";
            chkAuto.AutoSize = true;
            chkAuto.Margin = new Padding(12, 6, 0, 0);
            chkAuto.CheckedChanged += delegate { st.AutoRun = chkAuto.Checked; SaveSettings(); };
            bar.Controls.AddRange(new Control[] { btnWatch, btnPause, chkAuto });

            FlowLayoutPanel opts = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4, 2, 4, 2), WrapContents = false };
            Label lblWait = new Label { Text = "Wartezeit, bis eine Datei als fertig gilt (Sekunden):", AutoSize = true, Margin = new Padding(0, 8, 4, 0) };
            numWait.Minimum = 1;
            numWait.Maximum = 600;
            numWait.Value = 5;
            numWait.Width = 70;
            numWait.AccessibleName = "Wartezeit in Sekunden";
            numWait.ValueChanged += delegate { st.MinAgeSeconds = (int)numWait.Value; SaveSettings(); };
            chkTray.Text = "Beim Schließen im Infobereich weiterlaufen";
            chkTray.AutoSize = true;
            chkTray.Margin = new Padding(20, 6, 0, 0);
            chkTray.CheckedChanged += delegate { st.MinimizeToTray = chkTray.Checked; SaveSettings(); };
            opts.Controls.AddRange(new Control[] { lblWait, numWait, chkTray });

            watchInfo.Dock = DockStyle.Top;
            watchInfo.Height = 54;
            watchInfo.Padding = new Padding(6, 4, 6, 0);
            watchInfo.Text = "Aus. Neue Dateien im gewählten Ordner werden nach der Wartezeit geprüft. Ohne 'Automatisch ausführen' werden sie nur im Reiter 'Vorschau und Ausführen' vorgemerkt.";

            lvEvents.Dock = DockStyle.Fill;
            lvEvents.View = View.Details;
            lvEvents.FullRowSelect = true;
            lvEvents.GridLines = true;
            lvEvents.Columns.Add("Zeit", 90);
            lvEvents.Columns.Add("Ereignis", 900);
            lvEvents.AccessibleName = "Ereignisse der Überwachung";

            p.Controls.Add(lvEvents);
            p.Controls.Add(watchInfo);
            p.Controls.Add(opts);
            p.Controls.Add(bar);
            lvEvents.BringToFront();
        }

        void Event(string text)
        {
            lvEvents.Items.Insert(0, new ListViewItem(new[] { DateTime.Now.ToString("HH:mm:ss"), text }));
            while (lvEvents.Items.Count > 500) lvEvents.Items.RemoveAt(lvEvents.Items.Count - 1);
        }

        void ToggleWatch()
        {
            if (watcher != null) { StopWatch(); return; }
            string folder = CheckFolder();
            if (folder == null) return;
            if (!st.Rules.Any(r => r.Enabled) &&
                MessageBox.Show(this, "Es ist keine Regel eingeschaltet. Die Überwachung würde nichts sortieren.\r\nTrotzdem starten?",
                    "Überwachung", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (chkAuto.Checked &&
                MessageBox.Show(this, "'Automatisch ausführen' ist eingeschaltet: Neue Dateien werden sofort nach den eingeschalteten Regeln verschoben (oder in den Papierkorb gelegt) und protokolliert.\r\nFortfahren?",
                    "Überwachung", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                watcher = new FolderWatcher(folder, (int)numWait.Value);
                watcher.Ready += delegate(string path)
                {
                    try { BeginInvoke(new Action(delegate { OnReady(path); })); } catch { }
                };
                watcher.Problem += delegate(string msg)
                {
                    try { BeginInvoke(new Action(delegate { Event("Hinweis: " + msg); })); } catch { }
                };
                watcher.Start();
            }
            catch (Exception ex)
            {
                if (watcher != null) { watcher.Dispose(); watcher = null; }
                MessageBox.Show(this, "Die Überwachung konnte nicht gestartet werden: " + ex.Message, "Überwachung",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            retries.Clear();
            Event("Überwachung gestartet: " + folder + (chkAuto.Checked ? " (automatisch)" : " (nur vormerken)"));
            UpdateButtons();
        }

        void StopWatch()
        {
            if (watcher != null) { watcher.Dispose(); watcher = null; }
            if (sessionLog != null) { sessionLog.Dispose(); sessionLog = null; }
            Event("Überwachung beendet.");
            UpdateButtons();
        }

        void TogglePause()
        {
            if (watcher == null) return;
            watcher.Paused = !watcher.Paused;
            Event(watcher.Paused ? "Pause: neue Dateien werden nicht vorgemerkt." : "Überwachung läuft weiter.");
            UpdateButtons();
        }

        void OnReady(string path)
        {
            if (watcher == null || watcher.Paused) return;
            string name = Path.GetFileName(path);
            if (Unfinished.IsUnfinishedName(name) || Unfinished.IsIgnoredName(name)) return;
            string folder = Guard.SourceError(st.Folder) == null ? Guard.Normalize(st.Folder) : null;
            if (folder == null) return;

            List<Rule> enabled = st.Rules.Where(r => r.Enabled && r.Validate() == null).ToList();
            PlanOptions opts = Opts();
            PlanItem one;
            try { one = Planner.PlanOne(folder, path, enabled, opts, DateTime.Now, new HashSet<string>(StringComparer.OrdinalIgnoreCase), null); }
            catch (Exception ex) { Event("Fehler bei " + name + ": " + ex.Message); return; }
            if (one == null) return;

            if (!one.Ready)
            {
                int tries;
                retries.TryGetValue(path, out tries);
                if (one.Reason != null && (one.Reason.StartsWith("Datei ist gesperrt") ||
                                           one.Reason.StartsWith("Datei ist zu neu")) && tries < 6)
                {
                    retries[path] = tries + 1;
                    watcher.Enqueue(path);
                }
                else
                {
                    Event("Übersprungen: " + name + " (" + one.Reason + ")");
                }
                return;
            }
            retries.Remove(path);

            if (chkAuto.Checked)
            {
                try
                {
                    if (sessionLog == null)
                    {
                        sessionLogPath = Executor.NewLogPath();
                        sessionLog = new LogWriter(sessionLogPath);
                    }
                    ApplyResult r = Executor.ApplyOne(one, sessionLog, (int)numWait.Value, DateTime.Now);
                    if (r.Ok)
                        Event((one.Action == RuleAction.Papierkorb ? "In den Papierkorb: " : "Verschoben: ") + name +
                              (one.Action == RuleAction.Papierkorb ? "" : " -> " + r.Target) +
                              "  (Regel: " + one.RuleName + ")");
                    else
                        Event("Nicht ausgeführt: " + name + " (" + r.Error + ")");
                }
                catch (Exception ex)
                {
                    Event("Fehler bei " + name + ": " + ex.Message);
                }
            }
            else
            {
                if (lastPlan == null) lastPlan = new PlanResult();
                lastPlan.Items.RemoveAll(x => string.Equals(x.Source, one.Source, StringComparison.OrdinalIgnoreCase));
                lastPlan.Items.Add(one);
                suppress = true;
                AddPlanRow(one);
                lvPlan.Items[lvPlan.Items.Count - 1].Checked = true;
                suppress = false;
                Event("Vorgemerkt: " + name + " -> " + (one.Action == RuleAction.Papierkorb ? "Papierkorb" : one.Target) +
                      "  (Regel: " + one.RuleName + ")");
                planInfo.Text = lastPlan.ReadyCount + " Datei(en) bereit.";
            }
        }

        void UpdateButtons()
        {
            btnPlan.Enabled = !busy;
            btnRun.Enabled = !busy;
            btnMark.Enabled = !busy;
            btnUndo.Enabled = !busy;
            btnBrowse.Enabled = watcher == null;
            txtFolder.Enabled = watcher == null;
            btnWatch.Text = watcher == null ? "Überwachung starten" : "Überwachung beenden";
            btnPause.Enabled = watcher != null;
            btnPause.Text = (watcher != null && watcher.Paused) ? "Fortsetzen" : "Pause";
            miPause.Text = (watcher != null && watcher.Paused) ? "Überwachung fortsetzen" : "Überwachung pausieren";
            miPause.Enabled = watcher != null;
            watchInfo.Text = watcher == null
                ? "Aus. Neue Dateien im gewählten Ordner werden nach der Wartezeit geprüft. Ohne 'Automatisch ausführen' werden sie nur im Reiter 'Vorschau und Ausführen' vorgemerkt."
                : (watcher.Paused ? "Pausiert." : "Läuft: " + st.Folder + (chkAuto.Checked ? " (Dateien werden automatisch sortiert)" : " (Dateien werden nur vorgemerkt)"));
        }

        void Browse()
        {
            using (System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog())
            {
                d.Description = "Ordner zum Sortieren wählen";
                d.SelectedPath = txtFolder.Text;
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    txtFolder.Text = d.SelectedPath;
                    st.Folder = d.SelectedPath;
                    SaveSettings();
                }
            }
        }

        // ------------------------------------------------------------- Tray

        void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            notify.Visible = false;
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!exiting && st.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                notify.Visible = true;
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    notify.ShowBalloonTip(3000, "DW Ordnungshüter", "Läuft weiter im Infobereich. Rechtsklick auf das Symbol: Öffnen, Pause, Beenden.", ToolTipIcon.Info);
                }
                return;
            }
            if (watcher != null && !exiting && e.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "Die Überwachung läuft noch. Programm wirklich beenden?", "DW Ordnungshüter",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            st.Folder = txtFolder.Text.Trim();
            SaveSettings();
            if (watcher != null) { watcher.Dispose(); watcher = null; }
            if (sessionLog != null) { sessionLog.Dispose(); sessionLog = null; }
            notify.Visible = false;
            notify.Dispose();
        }
    }
}
