/*
 * Drawing helpers for a Windows Forms interface: a shared palette, loading of embedded images,
 * octagonal frames with cut corners, a diamond gem, text laid out from a ContentAlignment, and
 * line icons drawn on a 24-unit grid. ControlSurface caches one control's rendering in a bitmap.
 * It redraws that bitmap only when the control's size or a caller-supplied version number changes,
 * then draws it over the parent's backdrop on every paint. SceneLabel uses it, computing the
 * version from its text, font, colour, alignment and size. GameOpenForm is a fixed OK/Cancel
 * dialog asking the player to close main.exe before the update goes on.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Solrovik
{
    internal static class Art
    {
        /// <summary>
        /// Shared palette. Muted is also what SceneLabel uses for disabled text, and Cyan outlines
        /// the gem.
        /// </summary>
        public static readonly Color Text = Color.FromArgb(232, 242, 250);
        public static readonly Color Muted = Color.FromArgb(138, 162, 186);
        public static readonly Color Cyan = Color.FromArgb(64, 200, 255);
        public static readonly Color Gold = Color.FromArgb(232, 194, 110);

        /// <summary>
        /// Reads a manifest resource from the assembly that contains Core and throws
        /// FileNotFoundException when no resource has that name.
        /// </summary>
        public static Image Load(string name)
        {
            using (Stream stream = typeof(Core).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new FileNotFoundException("Imagem ausente: " + name);
                // The decoded image is copied into a new Bitmap because a GDI+ image made from a
                // stream needs that stream for its whole life. Returning the FromStream image
                // directly would leave it tied to a stream that the using block closes.
                using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }

        /// <summary>
        /// Builds an eight-sided outline: the rectangle with each corner cut off by `cut` along
        /// both edges.
        /// </summary>
        public static GraphicsPath Shape(RectangleF r, float cut)
        {
            // The cut is capped at half the shorter side so opposite cut points never cross. For a
            // 10×40 rectangle with cut 9, the cut becomes 5, and the two top points meet at
            // Left+5.
            cut = Math.Min(cut, Math.Min(r.Width, r.Height) / 2);
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(new[] {
                new PointF(r.Left + cut, r.Top), new PointF(r.Right - cut, r.Top), new PointF(r.Right, r.Top + cut),
                new PointF(r.Right, r.Bottom - cut), new PointF(r.Right - cut, r.Bottom), new PointF(r.Left + cut, r.Bottom),
                new PointF(r.Left, r.Bottom - cut), new PointF(r.Left, r.Top + cut) });
            return path;
        }

        /// <summary>
        /// Draws the standard panel outline with a 9-unit corner cut. When filled, a translucent
        /// dark body is painted first so the line sits on top of it. When strong, the line is
        /// brighter and 1.5 wide instead of 1.
        /// </summary>
        public static void Frame(Graphics g, RectangleF r, bool filled, bool strong)
        {
            using (GraphicsPath path = Shape(r, 9))
            {
                if (filled) using (SolidBrush body = new SolidBrush(Color.FromArgb(190, 3, 14, 28))) g.FillPath(body, path);
                using (Pen line = new Pen(strong ? Color.FromArgb(200, 70, 150, 210) : Color.FromArgb(140, 52, 96, 134), strong ? 1.5f : 1f))
                    g.DrawPath(line, path);
            }
        }

        /// <summary>
        /// The diamond is centred on (x, y), reaches `size` up and down, and reaches 0.7·size left
        /// and right.
        /// </summary>
        public static void Gem(Graphics g, float x, float y, float size)
        {
            PointF[] diamond = { new PointF(x, y - size), new PointF(x + size * .7f, y), new PointF(x, y + size), new PointF(x - size * .7f, y) };
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(220, 20, 150, 230))) g.FillPolygon(fill, diamond);
            using (Pen edge = new Pen(Cyan)) g.DrawPolygon(edge, diamond);
        }

        /// <summary>
        /// Converts a ContentAlignment into StringFormat settings and draws the text clipped to the
        /// given bounds. The text rendering hint stays set on g after the call returns.
        /// </summary>
        public static void TextAt(Graphics g, string text, Font font, Rectangle bounds, Color color, ContentAlignment align, bool wrap = false)
        {
            using (StringFormat format = new StringFormat())
            using (SolidBrush brush = new SolidBrush(color))
            {
                int a = (int)align;
                // ContentAlignment uses one bit per cell: the left column is 0x001/0x010/0x100,
                // the centre column 0x002/0x020/0x200, and the right column 0x004/0x040/0x400.
                // Masking with 0x444 finds any right-hand value and 0x222 any centred one.
                format.Alignment = (a & 0x444) != 0 ? StringAlignment.Far : (a & 0x222) != 0 ? StringAlignment.Center : StringAlignment.Near;
                // The row follows from the value's size: bottom values are at least 0x100 and
                // middle ones at least 0x10. For example, MiddleRight (0x040) gives Far
                // horizontally and Center vertically.
                format.LineAlignment = a >= 0x100 ? StringAlignment.Far : a >= 0x10 ? StringAlignment.Center : StringAlignment.Near;
                // Without wrapping, the text stays on one line and anything that overflows ends in
                // an ellipsis.
                if (!wrap) { format.FormatFlags = StringFormatFlags.NoWrap; format.Trimming = StringTrimming.EllipsisCharacter; }
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(text ?? "", font, brush, bounds, format);
            }
        }

        /// <summary>
        /// Icons are designed on a 24×24 grid. The translate and scale map that grid onto r, so
        /// every coordinate below is in grid units and the 1.8 pen width scales with the icon.
        /// </summary>
        public static void Icon(Graphics g, string glyph, RectangleF r, Color color)
        {
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(r.X, r.Y);
            g.ScaleTransform(r.Width / 24f, r.Height / 24f);
            using (Pen pen = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush brush = new SolidBrush(color))
            {
                switch (glyph)
                {
                    case "home": g.DrawLines(pen, P(3, 11, 12, 3, 21, 11)); g.DrawLines(pen, P(6, 9, 6, 20, 18, 20, 18, 9)); break;
                    case "news": g.DrawRectangle(pen, 4, 4, 16, 16); g.DrawLine(pen, 8, 9, 16, 9); g.DrawLine(pen, 8, 13, 16, 13); g.DrawLine(pen, 8, 17, 13, 17); break;
                    case "calendar": g.DrawRectangle(pen, 3, 5, 18, 16); g.DrawLine(pen, 3, 10, 21, 10); g.DrawLine(pen, 8, 3, 8, 7); g.DrawLine(pen, 16, 3, 16, 7); break;
                    case "trophy": g.DrawArc(pen, 6, 1, 12, 14, 0, 180); g.DrawLine(pen, 6, 8, 18, 8); g.DrawLine(pen, 12, 15, 12, 19); g.DrawLine(pen, 8, 20, 16, 20); break;
                    case "people": g.DrawEllipse(pen, 5, 4, 6, 6); g.DrawEllipse(pen, 13, 4, 6, 6); g.DrawArc(pen, 2, 12, 10, 10, 180, 180); g.DrawArc(pen, 12, 12, 10, 10, 180, 180); break;
                    // The gear has eight spokes, one every 45°, each running from radius 6 to
                    // radius 9 around the centre (12, 12).
                    case "gear": g.DrawEllipse(pen, 8, 8, 8, 8); for (int i = 0; i < 8; i++) { double t = i * Math.PI / 4; g.DrawLine(pen, 12 + (float)Math.Cos(t) * 6, 12 + (float)Math.Sin(t) * 6, 12 + (float)Math.Cos(t) * 9, 12 + (float)Math.Sin(t) * 9); } break;
                    case "minimize": g.DrawLine(pen, 6, 16, 18, 16); break;
                    case "close": g.DrawLine(pen, 6, 6, 18, 18); g.DrawLine(pen, 18, 6, 6, 18); break;
                    case "left": g.DrawLines(pen, P(15, 5, 8, 12, 15, 19)); break;
                    case "right": g.DrawLines(pen, P(9, 5, 16, 12, 9, 19)); break;
                    case "wings": g.DrawBezier(pen, 12, 16, 8, 6, 4, 6, 2, 8); g.DrawBezier(pen, 12, 16, 16, 6, 20, 6, 22, 8); g.DrawLine(pen, 12, 8, 12, 20); break;
                    case "swords": g.DrawLine(pen, 4, 4, 20, 20); g.DrawLine(pen, 20, 4, 4, 20); g.DrawLine(pen, 3, 17, 7, 21); g.DrawLine(pen, 21, 17, 17, 21); break;
                    case "diamond": g.DrawPolygon(pen, P(7, 4, 17, 4, 21, 9, 12, 21, 3, 9)); g.DrawLine(pen, 3, 9, 21, 9); break;
                    case "crown": g.DrawPolygon(pen, P(3, 18, 3, 7, 8, 12, 12, 5, 16, 12, 21, 7, 21, 18)); break;
                    case "shield": g.DrawPolygon(pen, P(12, 2, 20, 5, 19, 14, 12, 22, 5, 14, 4, 5)); g.DrawLines(pen, P(8, 12, 11, 15, 16, 9)); break;
                    // A 300° arc leaves a gap near the top right, where a filled triangle forms
                    // the arrowhead.
                    case "refresh": g.DrawArc(pen, 4, 4, 16, 16, 30, 300); g.FillPolygon(brush, P(20, 4, 21, 11, 14, 9)); break;
                    case "download": g.DrawLine(pen, 12, 3, 12, 15); g.DrawLines(pen, P(7, 10, 12, 15, 17, 10)); g.DrawLine(pen, 4, 20, 20, 20); break;
                    case "speed": g.DrawArc(pen, 3, 5, 18, 18, 180, 180); g.DrawLine(pen, 12, 14, 17, 9); break;
                    case "clock": g.DrawEllipse(pen, 3, 3, 18, 18); g.DrawLines(pen, P(12, 7, 12, 12, 16, 14)); break;
                    case "video": g.DrawRectangle(pen, 2, 6, 14, 12); g.DrawPolygon(pen, P(16, 10, 22, 6, 22, 18, 16, 14)); break;
                    case "audio": g.DrawPolygon(pen, P(3, 9, 7, 9, 12, 4, 12, 20, 7, 15, 3, 15)); g.DrawArc(pen, 11, 7, 8, 10, -60, 120); break;
                    // Any glyph name not listed above draws a plain circle.
                    default: g.DrawEllipse(pen, 6, 6, 12, 12); break;
                }
            }
            // Restoring the saved state removes the transform and smoothing mode, so the caller's
            // Graphics is unchanged.
            g.Restore(state);
        }

        /// <summary>
        /// Turns a flat list of x,y values into points, so P(3, 11, 12, 3) gives (3,11) and (12,3).
        /// Because the length is halved with integer division, an odd trailing value is dropped.
        /// </summary>
        static PointF[] P(params float[] xy)
        {
            PointF[] points = new PointF[xy.Length / 2];
            for (int i = 0; i < points.Length; i++) points[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
            return points;
        }
    }

    /// <summary>
    /// Owns one cached bitmap for one control and disposes it.
    /// </summary>
    internal sealed class ControlSurface : IDisposable
    {
        Bitmap layer;
        /// <summary>
        /// The paint version the cached bitmap was drawn for. A different version passed to Paint
        /// forces a redraw.
        /// </summary>
        int version;

        public void Paint(Control control, Graphics g, Action<Graphics> painter, int paintVersion)
        {
            // Skips painting at zero width or height, where a Bitmap cannot be created.
            if (control.Width <= 0 || control.Height <= 0) return;
            // The painter runs again only when there is no bitmap yet, the client size changed, or
            // the version differs. Otherwise the earlier drawing is reused.
            if (layer == null || layer.Size != control.ClientSize || version != paintVersion)
            {
                if (layer != null) layer.Dispose();
                // A 32-bit premultiplied ARGB bitmap keeps transparency, so the backdrop drawn
                // below shows through untouched pixels.
                layer = new Bitmap(control.Width, control.Height, PixelFormat.Format32bppPArgb);
                using (Graphics lg = Graphics.FromImage(layer)) painter(lg);
                version = paintVersion;
            }
            // The backdrop is painted fresh on every call. A parent implementing ISceneBackground
            // paints its own scene for this control's bounds; any other parent supplies only its
            // back colour.
            ISceneBackground scene = control.Parent as ISceneBackground;
            if (scene != null) scene.PaintBackdrop(g, control.Bounds);
            else g.Clear(control.Parent != null ? control.Parent.BackColor : control.BackColor);
            // The cached drawing goes over the backdrop, so the backdrop can change without
            // running the painter again.
            g.DrawImageUnscaled(layer, 0, 0);
        }

        public void Dispose() { if (layer != null) layer.Dispose(); }
    }

    internal class SceneLabel : Label
    {
        readonly ControlSurface surface = new ControlSurface();

        public SceneLabel()
        {
            // UserPaint, Opaque and AllPaintingInWmPaint move all drawing into OnPaint, where the
            // surface paints the backdrop and the text together. Double buffering prevents
            // flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Mixes every input that changes the drawn text into one number. A change in any of them
        /// normally yields a new value, which makes the surface redraw. Subclasses can override
        /// this to add further inputs.
        /// </summary>
        protected virtual int PaintVersion { get { return (Text ?? "").GetHashCode() ^ Font.GetHashCode() ^ ForeColor.ToArgb() ^ ((int)TextAlign * 7919) ^ Width * 31 ^ Height; } }

        /// <summary>
        /// Disabled labels draw in the muted colour. Wrapping is turned on only when the text
        /// contains a line break.
        /// </summary>
        protected virtual void PaintText(Graphics g) { Art.TextAt(g, Text, Font, ClientRectangle, Enabled ? ForeColor : Art.Muted, TextAlign, Text != null && Text.Contains("\n")); }

        /// <summary>
        /// Left empty so WinForms does not fill the background, because ControlSurface paints the
        /// backdrop itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e) { surface.Paint(this, e.Graphics, PaintText, PaintVersion); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) surface.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A small modal dialog. OK and Cancel close it with the matching DialogResult, and Enter and
    /// Escape trigger them through AcceptButton and CancelButton.
    /// </summary>
    internal sealed class GameOpenForm : Form
    {
        public GameOpenForm()
        {
            Text = "MU Solrovik";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(420, 140);
            BackColor = Color.FromArgb(4, 17, 32);
            ForeColor = Art.Text;
            Controls.Add(new Label { Text = "O jogo está aberto (main.exe).\nFeche o jogo e clique em OK para continuar a atualização, ou cancele.",
                Bounds = new Rectangle(16, 16, 388, 60), Font = new Font("Segoe UI", 9.5f) });
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(228, 92, 84, 30), FlatStyle = FlatStyle.Flat };
            Button cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(320, 92, 84, 30), FlatStyle = FlatStyle.Flat };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
