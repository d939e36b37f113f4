/*
 * Draws the line-art icons for the main buttons as bitmaps at the button's current DPI and text
 * color. IconButton keeps one ActionGlyph and regenerates its image whenever its handle is created
 * or the fore color, enabled state, system colors or DPI change. It disposes the previous bitmap
 * each time. Render sizes the bitmap with Scale, takes the shape from CreatePath on a 24-unit
 * grid, scales it to pixels and strokes it with a round-capped pen.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TorsaNia
{
    /// <summary>Primäre Schaltflächenbilder. Die Formen entsprechen der Oberflächenvorgabe:
    /// Vorschau Auge, Sichern Speicher, Prüfen Lupe, Quelle Ordner, Ziel Kopie,
    /// Erinnerungs-Testlauf Start, Prüfung zurückstellen Zurücklaufen/Rückpfeil.</summary>
    internal sealed class IconButton : Button
    {
        private readonly ActionGlyph glyph;

        internal IconButton(ActionGlyph glyph)
        {
            this.glyph = glyph;
            // The image comes before the text, and the blank strip Render adds to the right of the
            // glyph separates it from the caption.
            TextImageRelation = TextImageRelation.ImageBeforeText;
            ImageAlign = ContentAlignment.MiddleCenter;
        }

        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            RefreshGlyph();
        }

        protected override void OnForeColorChanged(System.EventArgs e)
        {
            base.OnForeColorChanged(e);
            RefreshGlyph();
        }

        protected override void OnEnabledChanged(System.EventArgs e)
        {
            base.OnEnabledChanged(e);
            RefreshGlyph();
        }

        protected override void OnSystemColorsChanged(System.EventArgs e)
        {
            base.OnSystemColorsChanged(e);
            RefreshGlyph();
        }

        protected override void OnDpiChangedAfterParent(System.EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            RefreshGlyph();
        }

        private void RefreshGlyph()
        {
            // Nothing is drawn before the handle exists or during disposal; OnHandleCreated draws
            // the first image.
            if (!IsHandleCreated || Disposing || IsDisposed) return;
            // In high contrast mode the system text colors replace ForeColor, with GrayText for a
            // disabled button.
            Color color = SystemInformation.HighContrast
                ? (Enabled ? SystemColors.ControlText : SystemColors.GrayText)
                : ForeColor;
            // The old bitmap is disposed only after the new one is assigned, so the button never
            // holds a disposed image.
            Image old = Image;
            Image = Render(glyph, color, DeviceDpi);
            if (old != null) old.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Image image = Image;
                Image = null;
                if (image != null) image.Dispose();
            }
            base.Dispose(disposing);
        }

        private static int Scale(int units, int dpi)
        {
            // Symbol 17 Einheiten im Rechteckmaß (24-Raster auf 96 dpi), dazu 4 Einheiten
            // Randabstand gemäß Oberflächenvorgabe. Ganzzahliger Maßstab; bei extremem DPI
            // hart begrenzt, damit eine verzerrte DPI-Angabe kein riesiges Bild erzeugt.
            int px = System.Math.Max(96, System.Math.Min(480, dpi));
            // DPI is clamped to 96–480, and the +48 rounds to the nearest pixel: 17 units at 144
            // dpi give (2448 + 48) / 96 = 26, and 4 units give 6.
            return (px * units + 48) / 96;
        }

        internal static Bitmap Render(ActionGlyph glyph, Color color, int dpi)
        {
            // At 96 dpi the glyph is 17 pixels square in a 21 by 17 bitmap. The matrix below has
            // no offset, so the pad columns stay empty on the right.
            int w = Scale(17, dpi), pad = Scale(4, dpi);
            Bitmap bitmap = new Bitmap(w + pad, w, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (GraphicsPath path = CreatePath(glyph))
            using (Matrix m = new Matrix(w / 24f, 0, 0, w / 24f, 0, 0))
            using (Pen pen = new Pen(color, 1.8f * w / 24f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The path is scaled from the 24-unit design into w pixels. The pen width 1.8 * w
                // / 24 keeps the stroke at 1.8 design units, about 1.3 pixels at 96 dpi.
                path.Transform(m);
                g.DrawPath(pen, path);
            }
            return bitmap;
        }

        /// <summary>24×24-Entwürfe. Alle Formen sind Linienzeichnungen mit runden Enden
        /// und runden Verbindungen.</summary>
        private static GraphicsPath CreatePath(ActionGlyph glyph)
        {
            GraphicsPath path = new GraphicsPath();
            switch (glyph)
            {
                // Four Bézier arcs meet at the eye's left, top, right and bottom points and close
                // into one outline, while the pupil is a separate ellipse.
                case ActionGlyph.Preview:
                    // Auge: ein abgerundeter Umriss mit Pupille.
                    path.AddBezier(2.5f, 12, 5.166667f, 7.666667f, 8.333333f, 5.5f, 12, 5.5f);
                    path.AddBezier(12, 5.5f, 15.666667f, 5.5f, 18.833334f, 7.666667f, 21.5f, 12);
                    path.AddBezier(21.5f, 12, 18.833334f, 16.333334f, 15.666667f, 18.5f, 12, 18.5f);
                    path.AddBezier(12, 18.5f, 8.333333f, 18.5f, 5.166667f, 16.333334f, 2.5f, 12);
                    path.CloseFigure();
                    path.AddEllipse(9.5f, 9.5f, 5, 5);
                    break;
                case ActionGlyph.Save:
                    // Speicher: Gehäuse mit abgeschrägter Ecke, Verschlussplatte und Etikettfeld.
                    Lines(new float[] { 4, 3.5f, 16.5f, 3.5f, 20, 7, 20, 20.5f, 4, 20.5f }, ref path);
                    path.CloseFigure();
                    // Each Lines call starts a new figure, so the shutter plate and label field
                    // are open strokes that do not join the outline.
                    Lines(new float[] { 8, 3.5f, 8, 8.5f, 15, 8.5f, 15, 3.5f }, ref path);
                    Lines(new float[] { 8, 20.5f, 8, 13.5f, 16, 13.5f, 16, 20.5f }, ref path);
                    break;
                case ActionGlyph.Search:
                    path.AddEllipse(4, 4, 12, 12);
                    Lines(new float[] { 14.4f, 14.4f, 20, 20 }, ref path);
                    break;
                case ActionGlyph.Folder:
                    // Ordner: Reiter oben links, Umriss, Trennlinie.
                    Lines(new float[] { 3, 19, 3, 5, 10, 5, 12, 7, 21, 7, 21, 19 }, ref path);
                    path.CloseFigure();
                    Lines(new float[] { 3, 10, 21, 10 }, ref path);
                    break;
                case ActionGlyph.Copy:
                    // Kopie: vorderes Blatt, dahinter angedeutetes zweites Blatt.
                    Lines(new float[] { 9, 8, 19.5f, 8, 19.5f, 20.5f, 9, 20.5f }, ref path);
                    path.CloseFigure();
                    Lines(new float[] { 6, 16, 4.5f, 16, 4.5f, 3.5f, 15, 3.5f, 15, 5 }, ref path);
                    break;
                case ActionGlyph.Start:
                    Lines(new float[] { 7, 4.5f, 19, 12, 7, 19.5f }, ref path);
                    path.CloseFigure();
                    break;
                case ActionGlyph.Undo:
                    Lines(new float[] { 4, 11, 14, 11 }, ref path);
                    // Without a new figure the arc joins the horizontal stroke: it runs from its
                    // top at (14, 11) clockwise to (14, 22), and the short line continues left to
                    // (12, 22).
                    path.AddArc(8.5f, 11, 11, 11, -90, 180);
                    path.AddLine(14, 22, 12, 22);
                    Lines(new float[] { 9, 6, 4, 11, 9, 16 }, ref path);
                    break;
                default:
                    // The path is disposed before throwing, because no caller ever receives it to
                    // dispose.
                    path.Dispose();
                    throw new System.ArgumentOutOfRangeException("glyph");
            }
            return path;
        }

        private static void Lines(float[] coords, ref GraphicsPath path)
        {
            // Coordinates come as x, y pairs; an odd trailing value is dropped by the integer
            // division.
            PointF[] points = new PointF[coords.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new PointF(coords[2 * i], coords[2 * i + 1]);
            path.StartFigure();
            path.AddLines(points);
        }
    }
}
