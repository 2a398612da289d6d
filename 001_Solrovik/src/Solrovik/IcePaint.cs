/*
 * Two self-painted controls. FadeLabel draws its text at an adjustable opacity. IceBar is a
 * progress bar on a 0–1000 scale: its displayed fill catches up to the set value over repeated
 * Animate calls, and a light band sweeps across the fill while the bar is incomplete. Each control
 * puts its own visual state into the paint version.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Solrovik {
    internal sealed class FadeLabel : SceneLabel {
        /// <summary>
        /// Setting Alpha repaints at once; the value is clamped only when it is drawn.
        /// </summary>
        float alpha = 1; public float Alpha { get { return alpha; } set { alpha = value; Invalidate(); } }
        /// <summary>
        /// Alpha is folded in at 1/255 steps, matching the colour channel it drives.
        /// </summary>
        protected override int PaintVersion { get { return base.PaintVersion ^ ((int)(alpha * 255) * 397); } }
        protected override void PaintText(Graphics g) { Art.TextAt(g, Text, Font, ClientRectangle,
            Color.FromArgb((int)(255 * Math.Max(0, Math.Min(1, alpha))), ForeColor), TextAlign, true); }
    }
    internal sealed class IceBar : Control {
        int value; float shown; public float Phase; public bool Reduced;
        /// <summary>
        /// Values outside 0–1000 are clamped. Downward moves, completion, and reduced motion take
        /// effect at once; only upward moves are left for Animate to reveal.
        /// </summary>
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(1000, value));
            if (Reduced || this.value == 1000 || this.value < shown) shown = this.value; Invalidate(); } }
        readonly ControlSurface surface = new ControlSurface();
        public IceBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true); SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            BackColor = Color.FromArgb(3, 15, 28); AccessibleName = "Progresso da atualização";
            AccessibleRole = AccessibleRole.ProgressBar; }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        /// <summary>
        /// Each tick covers 12·dt of the gap, but never less than 3 units, so the fill always
        /// arrives. For example, with value 500, shown 200 and dt 0.016, shown becomes 257.6.
        /// </summary>
        public void Animate(float dt) { if (shown < value) { shown = Math.Min(value, shown + Math.Max(3, (value - shown) * dt * 12)); Invalidate(); } }
        public void SetExact() { shown = value; Invalidate(); }
        /// <summary>
        /// Shown is folded in at 0.1-unit resolution and Phase at 1/25.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { surface.Paint(this, e.Graphics, PaintBar, (int)(shown * 10) * 397 ^ (int)(Phase * 25) ^ (Reduced ? 1 : 0)); }
        private void PaintBar(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(2, 3, Width - 5, Height - 7);
            using (GraphicsPath p = Art.Shape(r, 4)) using (SolidBrush b = new SolidBrush(Color.FromArgb(1, 9, 19))) g.FillPath(b, p);
            using (GraphicsPath p = Art.Shape(r, 4)) using (Pen pen = new Pen(Color.FromArgb(146, 178, 204), 1)) g.DrawPath(pen, p);
            // With a width of 205 the frame is 200 wide, so shown = 500 gives a fill of 98 px.
            float w = (r.Width - 4) * shown / 1000f; if (w <= 0) return;
            RectangleF fill = new RectangleF(4, 5, w, Height - 11);
            using (LinearGradientBrush b = new LinearGradientBrush(fill, Color.FromArgb(13, 238, 255), Color.FromArgb(0, 93, 208), 90)) g.FillRectangle(b, fill);
            // The 80 px highlight moves 50 px per unit of Phase, wrapping from −80 to Width. It is
            // clipped to the fill and is skipped under reduced motion or at 1000.
            if (!Reduced && value < 1000) {
                GraphicsState state = g.Save(); g.SetClip(fill);
                float x = (Phase * 50) % (Width + 80) - 80;
                using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(x, fill.Y, 80, fill.Height),
                    Color.Transparent, Color.Transparent, 0F)) {
                        b.InterpolationColors = new ColorBlend { Colors = new[] { Color.Transparent,
                            Color.FromArgb(160, 215, 255, 255), Color.Transparent }, Positions = new[] { 0, .5F, 1 } };
                    g.FillRectangle(b, x, fill.Y, 80, fill.Height); } g.Restore(state);
            } using (Pen p = new Pen(Color.FromArgb(190, 160, 255, 255))) g.DrawLine(p, 5, 6, 3 + w, 6);
        }
        protected override void Dispose(bool disposing) {
            if (disposing) surface.Dispose();
            base.Dispose(disposing);
        }
    }
}
