/*
 * The window's look (Branding-Design): one dark palette, the fonts, button styles and the painters
 * for the gradient background and the status card. In high contrast every colour is the matching
 * system colour and Apply and the button styles leave the controls alone, so the system's own
 * colours stay in effect. IconButton draws a small glyph in its text colour before its text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelnoZo
{
    /// <summary>Farben, Schriften und Stile des dunklen Markendesigns.</summary>
    public static class Theme
    {
        /// <summary>Read once at start-up; the colours below are chosen from it.</summary>
        public static bool HighContrast { get { return SystemInformation.HighContrast; } }

        // Flächen, von dunkel nach hell.
        public static readonly Color Bg = Pick(18, 21, 27, SystemColors.Control);
        public static readonly Color Surface = Pick(27, 31, 39, SystemColors.Window);
        public static readonly Color Surface2 = Pick(35, 40, 50, SystemColors.Window);
        public static readonly Color Surface3 = Pick(46, 53, 66, SystemColors.Control);
        public static readonly Color Border = Pick(62, 70, 86, SystemColors.WindowFrame);
        // Schrift und Signalfarben; alle sind auf jeder Fläche oben gut lesbar.
        public static readonly Color Text = Pick(230, 233, 239, SystemColors.WindowText);
        public static readonly Color Muted = Pick(158, 167, 182, SystemColors.GrayText);
        public static readonly Color Accent = Pick(86, 168, 245, SystemColors.Highlight);
        public static readonly Color Success = Pick(96, 204, 140, SystemColors.WindowText);
        public static readonly Color Warning = Pick(242, 166, 90, SystemColors.WindowText);
        public static readonly Color Danger = Pick(240, 108, 110, SystemColors.WindowText);
        public static readonly Color Gold = Pick(228, 192, 104, SystemColors.WindowText);
        public static readonly Color FocusRing = Pick(196, 226, 255, SystemColors.Highlight);
        /// <summary>Lower end of the background gradient, a little darker than Bg.</summary>
        static readonly Color BgEnd = Pick(11, 13, 17, SystemColors.Control);

        public static readonly Font Body = new Font("Segoe UI", 9.75f);
        public static readonly Font Heading = new Font("Segoe UI", 18f, FontStyle.Bold);
        public static readonly Font Subhead = new Font("Segoe UI", 10f);
        public static readonly Font Section = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        public static readonly Font KpiLabel = new Font("Segoe UI", 8.25f);
        public static readonly Font KpiValue = new Font("Segoe UI", 14f, FontStyle.Bold);

        static Color Pick(int r, int g, int b, Color system)
        {
            return HighContrast ? system : Color.FromArgb(r, g, b);
        }

        /// <summary>Färbt ein Fenster mit allen Unterelementen im dunklen Design. Explizit gesetzte Farben
        /// (auch Transparent) bleiben, nur Systemfarben werden ersetzt. Bei hohem Kontrast passiert nichts.</summary>
        public static void Apply(Control c)
        {
            if (HighContrast) return;
            Recolour(c);
            // Children come after their parent, so inherited colours are already the dark ones.
            foreach (Control child in c.Controls) Apply(child);
        }

        static void Recolour(Control c)
        {
            if (c is Form)
            {
                c.BackColor = Bg;
                c.ForeColor = Text;
                return;
            }
            // Reiterseiten vor der Transparenz-Prüfung: mit Visual Styles melden sie sich transparent.
            if (c is TabPage)
            {
                ((TabPage)c).UseVisualStyleBackColor = false;
                c.BackColor = Surface;
                c.ForeColor = Text;
                return;
            }
            if (c is SplitContainer)
            {
                // Der Trennbalken zeigt die Farbe des SplitContainers, die beiden Hälften die Fläche.
                var split = (SplitContainer)c;
                split.BackColor = Border;
                split.Panel1.BackColor = Surface;
                split.Panel2.BackColor = Surface;
                return;
            }
            if (c is Button)
            {
                Outline((Button)c);
                return;
            }
            var toggle = c as RadioButton;
            if (toggle != null && toggle.Appearance == Appearance.Button)
            {
                // Umschaltknöpfe zeichnen ihre Farben selbst nach, weil manche Laufzeiten (Mono) die
                // FlatAppearance gedrückter Knöpfe übergehen. Abmelden vor Anmelden: Apply darf zweimal laufen.
                toggle.Paint -= PaintToggle;
                toggle.Paint += PaintToggle;
            }
            if (c is TextBoxBase || c is UpDownBase || c is ComboBox || c is ListView)
            {
                // Eingabefelder und Listen haben eigene Standardfarben statt der geerbten.
                if (c.BackColor.IsSystemColor) c.BackColor = c is ListView ? Surface : Surface2;
                if (c.ForeColor.IsSystemColor) c.ForeColor = Text;
                var box = c as TextBoxBase;
                if (box != null && box.BorderStyle == BorderStyle.Fixed3D) box.BorderStyle = BorderStyle.FixedSingle;
                var list = c as ListView;
                if (list != null && list.BorderStyle == BorderStyle.Fixed3D) list.BorderStyle = BorderStyle.FixedSingle;
                var updown = c as UpDownBase;
                if (updown != null && updown.BorderStyle == BorderStyle.Fixed3D) updown.BorderStyle = BorderStyle.FixedSingle;
                return;
            }
            // Labels, Kästchen, Panels: normal erben sie vom Elternteil; Systemfarben werden zurückgesetzt.
            if (c.ForeColor.IsSystemColor) c.ResetForeColor();
            if (c.BackColor.A == 0) return;
            if (c.BackColor.IsSystemColor) c.ResetBackColor();
            // Layoutflächen ohne eigene Farbe lassen den Hintergrund ihres Behälters (Verlauf, Karte)
            // durchscheinen.
            if (c is Panel && !(c is SplitterPanel) && c.Parent != null && !(c.Parent is Form) && c.BackColor == c.Parent.BackColor)
                c.BackColor = Color.Transparent;
        }

        /// <summary>Fläche, Rahmen und Text eines Umschaltknopfs aus BackColor, FlatAppearance und ForeColor.</summary>
        static void PaintToggle(object sender, PaintEventArgs e)
        {
            var b = (ButtonBase)sender;
            Rectangle r = b.ClientRectangle;
            bool hover = b.Enabled && r.Contains(b.PointToClient(Cursor.Position));
            Color back = hover && !b.FlatAppearance.MouseOverBackColor.IsEmpty ? b.FlatAppearance.MouseOverBackColor : b.BackColor;
            Color border = b.FlatAppearance.BorderColor.IsEmpty ? Border : b.FlatAppearance.BorderColor;
            using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, r);
            using (var pen = new Pen(border))
            {
                for (int i = 0; i < Math.Max(1, b.FlatAppearance.BorderSize); i++)
                    e.Graphics.DrawRectangle(pen, r.X + i, r.Y + i, r.Width - 1 - 2 * i, r.Height - 1 - 2 * i);
            }
            TextRenderer.DrawText(e.Graphics, b.Text, b.Font, r, b.Enabled ? b.ForeColor : Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        /// <summary>Normaler Knopf: dunkle Fläche mit feinem Rahmen.</summary>
        public static void Outline(Button b)
        {
            Style(b, Surface2, Text, Border, Surface3);
        }

        /// <summary>Hauptaktion: Akzentfläche mit dunkler Schrift.</summary>
        public static void Primary(Button b)
        {
            Style(b, Accent, Bg, Accent, Color.FromArgb(122, 188, 250));
        }

        /// <summary>Löschende Aktion (Regel löschen): Rahmen und Schrift in Warnrot.</summary>
        public static void DangerOutline(Button b)
        {
            Style(b, Surface2, Danger, Danger, Surface3);
        }

        /// <summary>Bestätigung einer gefährlichen Aktion: rote Fläche mit dunkler Schrift.</summary>
        public static void Dangerous(Button b)
        {
            Style(b, Danger, Bg, Danger, Color.FromArgb(246, 140, 142));
        }

        static void Style(Button b, Color back, Color fore, Color border, Color hover)
        {
            if (HighContrast) return;
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.FlatAppearance.MouseDownBackColor = hover;
            b.Paint -= PaintDisabled;
            b.Paint += PaintDisabled;
        }

        /// <summary>Gesperrte Knöpfe neu zeichnen: neutrale Fläche, Symbol und Text in Muted. Die
        /// eingebaute Darstellung (graue, teils geprägte Schrift) ist auf dunklem Grund kaum lesbar.</summary>
        static void PaintDisabled(object sender, PaintEventArgs e)
        {
            var b = (Button)sender;
            if (b.Enabled) return;
            Graphics g = e.Graphics;
            Rectangle r = b.ClientRectangle;
            using (var brush = new SolidBrush(Surface2)) g.FillRectangle(brush, r);
            using (var pen = new Pen(Border)) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
            // Symbol und Text werden wie beim Original zusammen mittig gesetzt.
            Size text = TextRenderer.MeasureText(g, b.Text, b.Font, r.Size, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int imageWidth = b.Image != null ? b.Image.Width + 6 : 0;
            int x = r.X + Math.Max(0, (r.Width - imageWidth - text.Width) / 2);
            if (b.Image != null)
            {
                int y = r.Y + (r.Height - b.Image.Height) / 2;
                // Ein Symbolknopf zeichnet sein Symbol in Muted neu, andere Bilder werden ausgegraut.
                var icon = b as IconButton;
                if (icon == null) ControlPaint.DrawImageDisabled(g, b.Image, x, y, Surface2);
                else using (Bitmap glyph = icon.Glyph(Muted)) g.DrawImage(glyph, x, y);
            }
            TextRenderer.DrawText(g, b.Text, b.Font, new Rectangle(x + imageWidth, r.Y, r.Right - x - imageWidth, r.Height), Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        /// <summary>Schreibgeschütztes Textfeld in den dunklen Farben; der Text lässt sich markieren und kopieren.</summary>
        public static void DarkReadonly(TextBox t)
        {
            t.ReadOnly = true;
            if (HighContrast) return;
            // A read-only box would turn grey; the explicit colours keep it dark and readable.
            t.BackColor = Surface2;
            t.ForeColor = Text;
        }

        /// <summary>Einheitliche Mindestgröße und Innenabstand; große Knöpfe sind höher und breiter.</summary>
        public static void SizeButton(Button b, bool large)
        {
            b.MinimumSize = new Size(large ? 160 : 0, large ? 40 : 32);
            b.Padding = new Padding(large ? 16 : 10, 0, large ? 16 : 10, 0);
        }

        /// <summary>Senkrechter Verlauf von Bg nach einem etwas dunkleren Ton über die ganze Fläche von c.
        /// Auch transparente Kinder rufen das über ihren Elternteil auf, daher zählt c's Fläche, nicht der Clip.</summary>
        public static void PaintGradientBackground(Control c, PaintEventArgs e)
        {
            Rectangle r = c.ClientRectangle;
            if (r.Width <= 0 || r.Height <= 0) return;
            if (HighContrast)
            {
                using (var brush = new SolidBrush(Bg)) e.Graphics.FillRectangle(brush, r);
                return;
            }
            // The brush rectangle is one pixel taller so the gradient does not wrap at the edges.
            using (var brush = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2), Bg, BgEnd, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(brush, r);
        }

        /// <summary>Statuskarte: Fläche in back, ein Akzentstreifen im linken Innenabstand und ein
        /// ein Pixel breiter Rahmen.</summary>
        public static void PaintStatusCard(Control c, PaintEventArgs e, Color back, Color accent)
        {
            Rectangle r = c.ClientRectangle;
            if (r.Width <= 2 || r.Height <= 2) return;
            using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, r);
            // The strip uses at most a third of the left padding, so it never reaches the text.
            int strip = Math.Max(3, Math.Min(6, c.Padding.Left / 3));
            using (var brush = new SolidBrush(accent)) e.Graphics.FillRectangle(brush, r.X + 1, r.Y + 1, strip, r.Height - 2);
            using (var pen = new Pen(Border)) e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }

    /// <summary>Schrift des Fenstertitels im Kopf.</summary>
    public static class BrandTypography
    {
        public static void ApplyTitle(Label l, Font f)
        {
            l.Font = f;
            l.UseCompatibleTextRendering = false;
            l.UseMnemonic = false;
        }
    }

    /// <summary>Symbole der Aktionsknöpfe.</summary>
    public enum ActionGlyph { Preview, Start, Undo }

    /// <summary>Knopf mit einem kleinen Symbol vor dem Text. Das Symbol wird in der Schriftfarbe des
    /// Knopfs gezeichnet und bei Farb- oder Schriftwechsel neu erzeugt; als Image vor dem Text
    /// (TextImageRelation) bekommt es bei AutoSize seinen eigenen Platz.</summary>
    public class IconButton : Button
    {
        readonly ActionGlyph glyph;

        public IconButton(ActionGlyph glyph)
        {
            this.glyph = glyph;
            TextImageRelation = TextImageRelation.ImageBeforeText;
            RenderGlyph();
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            RenderGlyph();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            RenderGlyph();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Image != null)
            {
                Image.Dispose();
                Image = null;
            }
            base.Dispose(disposing);
        }

        void RenderGlyph()
        {
            Image old = Image;
            Image = Glyph(ForeColor);
            if (old != null) old.Dispose();
        }

        /// <summary>Das Symbol als Bild in der angegebenen Farbe; die Größe folgt der Schrift (etwa eine Zeilenhöhe).</summary>
        internal Bitmap Glyph(Color color)
        {
            int s = Math.Max(12, Font.Height);
            var bmp = new Bitmap(s, s);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color, Math.Max(1.5f, s / 9f)))
            using (var brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                switch (glyph)
                {
                    case ActionGlyph.Preview:
                        // Auge: zwei Bögen und eine gefüllte Pupille.
                        using (var path = new GraphicsPath())
                        {
                            path.AddBezier(s * 0.06f, s * 0.5f, s * 0.3f, s * 0.12f, s * 0.7f, s * 0.12f, s * 0.94f, s * 0.5f);
                            path.AddBezier(s * 0.94f, s * 0.5f, s * 0.7f, s * 0.88f, s * 0.3f, s * 0.88f, s * 0.06f, s * 0.5f);
                            g.DrawPath(pen, path);
                        }
                        g.FillEllipse(brush, s * 0.34f, s * 0.34f, s * 0.32f, s * 0.32f);
                        break;
                    case ActionGlyph.Start:
                        // Abspielen: gefülltes Dreieck nach rechts.
                        g.FillPolygon(brush, new[] { new PointF(s * 0.22f, s * 0.12f), new PointF(s * 0.22f, s * 0.88f), new PointF(s * 0.88f, s * 0.5f) });
                        break;
                    case ActionGlyph.Undo:
                        // Rückgängig: Bogen von unten links über rechts nach oben, Pfeilspitze oben nach links.
                        g.DrawArc(pen, s * 0.3f, s * 0.22f, s * 0.56f, s * 0.6f, 270f, 210f);
                        g.FillPolygon(brush, new[] { new PointF(s * 0.12f, s * 0.22f), new PointF(s * 0.58f, s * 0.0f), new PointF(s * 0.58f, s * 0.44f) });
                        break;
                }
            }
            return bmp;
        }
    }
}
