/*
 * Fonts, colours and button styles of the window and its dialogs. Apply gives a form its font and
 * colours, which its children inherit, and gives input fields the surface colour; the buttons get
 * their look from Primary, Outline and DangerOutline.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaNia
{
    /// <summary>Schlichte, gut lesbare Gestaltung der Oberfläche.</summary>
    public static class Theme
    {
        /// <summary>
        /// Apply sets Body on the root control only; children that keep their default font inherit
        /// it from there.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9.75f);
        public static readonly Font Mono = new Font("Consolas", 9.75f);

        /// <summary>
        /// Bg and Surface2 are the two ends of the vertical gradient in PaintGradientBackground,
        /// with Surface2 at the top and Bg at the bottom.
        /// </summary>
        public static readonly Color Bg = Color.FromArgb(240, 243, 247);
        public static readonly Color Surface = Color.White;
        public static readonly Color Surface2 = Color.FromArgb(248, 249, 251);
        public static readonly Color Text = Color.FromArgb(33, 37, 41);
        public static readonly Color Muted = Color.FromArgb(96, 103, 112);
        public static readonly Color Success = Color.FromArgb(25, 128, 56);
        public static readonly Color Warning = Color.FromArgb(176, 104, 0);
        public static readonly Color Danger = Color.FromArgb(196, 32, 38);

        /// <summary>Mischt percent Prozent von accent in surface.</summary>
        public static Color Tint(Color surface, Color accent, int percent)
        {
            // Integer arithmetic truncates toward zero: white tinted with Danger at 10 percent
            // gives R 255 + (196 - 255) * 10 / 100 = 250, G 233, B 234. A percent outside 0 to 100
            // can push a channel out of 0..255, and Color.FromArgb then throws.
            return Color.FromArgb(
                surface.R + (accent.R - surface.R) * percent / 100,
                surface.G + (accent.G - surface.G) * percent / 100,
                surface.B + (accent.B - surface.B) * percent / 100);
        }

        public static void PaintGradientBackground(Control c, PaintEventArgs e)
        {
            Rectangle r = c.ClientRectangle;
            // A gradient brush cannot be built from an empty rectangle, which a collapsed or
            // minimised control has.
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var b = new LinearGradientBrush(r, Surface2, Bg, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(b, r);
        }

        public static void Apply(Control root)
        {
            root.Font = Body;
            root.BackColor = Bg;
            root.ForeColor = Text;
            // Input controls keep their own back colour instead of taking the form's Bg, so they
            // are set separately.
            ApplyInputs(root);
        }

        private static void ApplyInputs(Control c)
        {
            foreach (Control k in c.Controls)
            {
                if (k is TextBoxBase || k is ListBox || k is NumericUpDown) { k.BackColor = Surface; k.ForeColor = Text; }
                // Recursion reaches inputs nested at any depth inside panels or group boxes.
                ApplyInputs(k);
            }
        }

        /// <summary>Gefüllte Hauptschaltfläche.</summary>
        public static void Primary(Button b)
        {
            Style(b, Color.FromArgb(0, 95, 184), Color.White, Color.FromArgb(0, 95, 184));
        }

        public static void Outline(Button b) { Style(b, Surface, Text, Muted); }

        public static void DangerOutline(Button b) { Style(b, Surface, Danger, Danger); }

        private static void Style(Button b, Color back, Color fore, Color border)
        {
            b.FlatStyle = FlatStyle.Flat;
            // Without Flat style, and with visual styles in use, the system draws the button and
            // ignores BackColor and the border colour.
            b.UseVisualStyleBackColor = false;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
        }
    }
}
