/*
 * Three modal dialogs are built entirely in code: a read-only text view with one close button, a
 * details list under an introduction line that asks for confirmation, and an editor for a copy of
 * a Rule. Every dialog builds its controls in the constructor and waits for the Shown event to
 * apply the Theme colours and button styles, because Theme.Apply walks the whole finished control
 * tree. Callers read DialogResult afterwards. For the rule editor they also read Result, which is
 * set only after the edited copy passes Validate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelnoZo
{
    /// <summary>Schreibgeschützter, scrollbarer Text (Hilfe) mit einem Schließen-Knopf.</summary>
    public class TextDialog : Form
    {
        public TextDialog(string title, string text)
        {
            // Enter and Esc both close the dialog with OK, since the one button is both
            // AcceptButton and CancelButton.
            Text = title;
            Font = Theme.Body;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Size = new Size(820, 640);
            MinimumSize = new Size(480, 320);

            Panel host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Theme.Surface2 };
            // Ein TextBox zeigt nur \r\n als Zeilenumbruch: "\n" vereinheitlichen.
            TextBox body = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, WordWrap = true,
                                         ScrollBars = ScrollBars.Vertical, AccessibleName = title, AccessibleDescription = "Nur Lesen. Strg+C zum Kopieren.",
                                         Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n") };
            // The read-only colours are set again in Shown, after Theme.Apply has recoloured the
            // form, so the box keeps them.
            Theme.DarkReadonly(body);
            host.Controls.Add(body);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                                                            Padding = new Padding(10), BackColor = Color.Transparent };
            Button close = new Button { Text = "Schließen", AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(close);
            Controls.Add(host);
            Controls.Add(buttons);
            AcceptButton = close;
            CancelButton = close;

            Shown += delegate {
                Theme.Apply(this);
                Theme.DarkReadonly(body);
                Theme.Primary(close);
                // Cursor an den Anfang, nichts markiert
                body.SelectionLength = 0;
                body.SelectionStart = 0;
                close.Focus();
            };
        }
    }

    /// <summary>Tabelle mit Einleitung (Vorschau beim Rückgängigmachen). Mit okText "OK" gibt es nur diesen Knopf.</summary>
    public class ListDialog : Form
    {
        /// <summary>
        /// Each column i uses widths[i], so widths must have at least as many entries as columns.
        /// Each row array fills the cells from left to right.
        /// </summary>
        public ListDialog(string title, string intro, string[] columns, int[] widths, List<string[]> rows, string okText)
        {
            Text = title;
            Font = Theme.Body;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The width follows the columns, capped at 1100 pixels. For example, widths of 200,
            // 300 and 150 give 650 + 60 = 710.
            Size = new Size(Math.Min(1100, widths.Sum() + 60), 520);
            MinimumSize = new Size(520, 320);

            Label lblIntro = new Label { Text = intro, Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 10, 12, 0), BackColor = Color.Transparent };
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, AccessibleName = title,
                                           BorderStyle = BorderStyle.FixedSingle };
            for (int i = 0; i < columns.Length; i++)
                list.Columns.Add(columns[i], widths[i]);
            foreach (string[] row in rows)
            {
                var it = new ListViewItem(row);
                // Zeilenfarben abwechselnd wie in der Regelliste
                it.BackColor = list.Items.Count % 2 == 0 ? Theme.Surface : Theme.Surface2;
                list.Items.Add(it);
            }

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                                                            Padding = new Padding(10), BackColor = Color.Transparent };
            Button ok = new Button { Text = okText, AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(ok);
            // Nur Hinweis (okText "OK"): kein Abbrechen
            Button cancel = null;
            // Any other okText makes this a confirmation with two buttons.
            if (okText != "OK")
            {
                cancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(cancel);
            }
            Controls.Add(list);
            Controls.Add(lblIntro);
            Controls.Add(buttons);
            // Docking places the controls at the front of the z-order last. Bringing the list
            // forward lets it fill whatever the top label and the bottom buttons leave free.
            list.BringToFront();
            // Without a cancel button, Esc triggers the OK button and the dialog returns OK.
            CancelButton = cancel ?? ok;

            Shown += delegate {
                Theme.Apply(this);
                Theme.Primary(ok);
                if (cancel != null) Theme.Outline(cancel);
            };
        }
    }

    /// <summary>Regel anlegen oder bearbeiten. Bearbeitet eine Kopie; Result ist nur nach OK gesetzt.</summary>
    public class RuleDialog : Form
    {
        /// <summary>
        /// Result stays null when the dialog is cancelled or closed without a valid rule.
        /// </summary>
        public Rule Result { get; private set; }

        readonly Rule rule;
        readonly string baseFolder;
        readonly TextBox txtName = new TextBox();
        readonly TextBox txtExt = new TextBox();
        readonly TextBox txtPattern = new TextBox();
        readonly NumericUpDown numMin = new NumericUpDown();
        readonly NumericUpDown numMax = new NumericUpDown();
        readonly NumericUpDown numDays = new NumericUpDown();
        readonly RadioButton rbModified = new RadioButton { Text = "nach Änderungsdatum", AutoSize = true };
        readonly RadioButton rbCreated = new RadioButton { Text = "nach Erstelldatum", AutoSize = true };
        readonly RadioButton rbMove = new RadioButton { Text = "Verschieben", AutoSize = true };
        readonly RadioButton rbTrash = new RadioButton { Text = "In den Papierkorb", AutoSize = true };
        readonly TextBox txtTarget = new TextBox();
        readonly Label lblResolved = new Label { AutoSize = true, Margin = new Padding(3, 2, 3, 6) };

        public RuleDialog(Rule rule, string baseFolder)
        {
            // Kopie bearbeiten; eine neue Regel beginnt ausgeschaltet
            this.rule = rule != null ? rule.Clone() : new Rule();
            this.baseFolder = baseFolder;
            // The title checks the rule parameter, not the copy, so passing null is what marks a
            // new rule.
            Text = rule == null ? "Neue Regel" : "Regel bearbeiten";
            Font = Theme.Body;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(680, 400);

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Minimum and Maximum are set before any Value is assigned, because NumericUpDown
            // throws when a Value falls outside its range.
            foreach (NumericUpDown n in new[] { numMin, numMax })
            {
                n.DecimalPlaces = 2;
                n.Minimum = 0;
                n.Maximum = 1000000;
                n.Width = 120;
            }
            numDays.Minimum = 0;
            numDays.Maximum = 36500;
            numDays.Width = 120;

            // Werte der Kopie eintragen (Zahlen auf den Bereich der Felder begrenzt)
            txtName.Text = this.rule.Name;
            txtExt.Text = this.rule.Extensions;
            txtPattern.Text = this.rule.NamePattern;
            // The clamp keeps stored values out of that exception. For example, 2,000,000 MB is
            // shown as 1,000,000 and −5 as 0.
            numMin.Value = (decimal)Math.Max(0, Math.Min(1000000, this.rule.MinSizeMB));
            numMax.Value = (decimal)Math.Max(0, Math.Min(1000000, this.rule.MaxSizeMB));
            numDays.Value = Math.Max(0, Math.Min(36500, this.rule.OlderThanDays));
            rbCreated.Checked = this.rule.UseCreated;
            rbModified.Checked = !this.rule.UseCreated;
            rbTrash.Checked = this.rule.Action == RuleAction.Papierkorb;
            rbMove.Checked = !rbTrash.Checked;
            txtTarget.Text = this.rule.Target;

            AddRow(grid, "Name", txtName);
            AddRow(grid, "Dateiendungen (z. B. pdf, docx)", txtExt);
            AddRow(grid, "Namensmuster (z. B. Scan*.pdf; Rechnung)", txtPattern);
            AddRow(grid, "Mindestgröße (MB, 0 = egal)", numMin);
            AddRow(grid, "Höchstgröße (MB, 0 = egal)", numMax);
            AddRow(grid, "Älter als (Tage, 0 = egal)", numDays);
            // Choice puts each pair of radio buttons in its own panel. The date choice and the
            // action choice are therefore separate groups, and checking one pair never unchecks
            // the other.
            AddRow(grid, "", Choice(rbModified, rbCreated));
            AddRow(grid, "Aktion", Choice(rbMove, rbTrash));
            AddRow(grid, "Zielordner", txtTarget);
            AddRow(grid, "", new Label
            {
                AutoSize = true, Margin = new Padding(3, 2, 3, 2), MaximumSize = new Size(440, 0),
                Text = "Relativ zum gewählten Ordner (z. B. Sortiert\\Bilder) oder absolut. Platzhalter: {Jahr}, {Monat}, {Endung}"
            });
            AddRow(grid, "", lblResolved);
            // Capping the width makes long target paths or error texts wrap instead of widening
            // the grid.
            lblResolved.MaximumSize = new Size(440, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                                                            Padding = new Padding(10), BackColor = Color.Transparent };
            // This button has no DialogResult of its own. Accept sets one only after validation
            // passes, so an invalid rule leaves the dialog open. Enter also runs Accept because
            // this is the AcceptButton.
            Button ok = new Button { Text = "OK", AutoSize = true };
            Button cancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            ok.Click += (s, e) => Accept();
            txtTarget.TextChanged += (s, e) => ShowResolved();
            txtExt.TextChanged += (s, e) => ShowResolved();
            // One handler on rbMove is enough: checking rbTrash unchecks rbMove, which raises the
            // same event.
            rbMove.CheckedChanged += (s, e) => ShowResolved();
            ShowResolved();

            Shown += delegate {
                Theme.Apply(this);
                Theme.Primary(ok);
                Theme.Outline(cancel);
                ShowResolved();   // Farbe des Zielhinweises nach Apply neu setzen
                txtName.Focus();
            };
        }

        static void AddRow(TableLayoutPanel grid, string label, Control input)
        {
            // The post-increment gives back the old count as the new row index. The first call
            // fills row 0 and leaves RowCount at 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // With an empty label, the left cell stays empty and the input gets no accessible name
            // from here.
            if (label.Length > 0)
            {
                grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 12, 3) }, 0, row);
                input.AccessibleName = label;
            }
            // Only text boxes stretch across the column. Number fields keep their width of 120.
            if (input is TextBox) input.Dock = DockStyle.Fill;
            grid.Controls.Add(input, 1, row);
        }

        static FlowLayoutPanel Choice(RadioButton a, RadioButton b)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            a.Margin = new Padding(3, 3, 16, 3);
            p.Controls.Add(a);
            p.Controls.Add(b);
            return p;
        }

        Rule FromFields()
        {
            // The edited rule starts as a clone, so rule properties without a field on this form
            // keep their values. Text fields are trimmed before they are stored.
            Rule r = rule.Clone();
            r.Name = txtName.Text.Trim();
            r.Extensions = txtExt.Text.Trim();
            r.NamePattern = txtPattern.Text.Trim();
            r.MinSizeMB = (double)numMin.Value;
            r.MaxSizeMB = (double)numMax.Value;
            r.OlderThanDays = (int)numDays.Value;
            r.UseCreated = rbCreated.Checked;
            r.Action = rbTrash.Checked ? RuleAction.Papierkorb : RuleAction.Verschieben;
            r.Target = txtTarget.Text.Trim();
            return r;
        }

        // Zeigt, wohin eine Beispieldatei im gewählten Ordner käme, oder den Fehler.
        void ShowResolved()
        {
            // Trashing a file needs no target, so the field is disabled and no path is resolved.
            txtTarget.Enabled = rbMove.Checked;
            if (!rbMove.Checked)
            {
                lblResolved.Text = "Papierkorb: kein Zielordner nötig.";
                lblResolved.ForeColor = Theme.Muted;
                return;
            }
            Rule r = FromFields();
            // The sample file takes the first extension that ParseExtensions returns, and "pdf"
            // when the field yields none.
            string ext = Matcher.ParseExtensions(r.Extensions).FirstOrDefault() ?? "pdf";
            string name = "beispiel." + ext;
            string error;
            // The sample lies directly in baseFolder, and a trailing backslash is removed first to
            // avoid a doubled separator. Both timestamps are set to now, so date placeholders in
            // the target resolve to the current date.
            string full = TargetResolver.Resolve(r, baseFolder, new FileMeta
            {
                Name = name, FullPath = baseFolder.TrimEnd('\\') + "\\" + name, Modified = DateTime.Now, Created = DateTime.Now
            }, out error);
            // Resolve returns null together with an error text when the target is unusable. The
            // label then shows that text in Danger red.
            lblResolved.Text = full != null ? "Ziel: " + full : error;
            lblResolved.ForeColor = full != null ? Theme.Muted : Theme.Danger;
        }

        void Accept()
        {
            Rule r = FromFields();
            // Validate returns null for a usable rule; otherwise it returns the message to show.
            string why = r.Validate();
            if (why != null)
            {
                // The dialog stays open with its fields unchanged so the user can correct the
                // entry.
                MessageBox.Show(this, why, "Regel prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result = r;
            DialogResult = DialogResult.OK;
        }
    }
}
