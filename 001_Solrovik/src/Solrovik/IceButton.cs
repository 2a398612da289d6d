/*
 * A custom-painted push button with several looks, chosen by its public flags: a filled, framed
 * primary or secondary button, a flat navigation or quiet entry, or a card with the icon above the
 * text. Mouse events track hover and press state. Animate, called repeatedly by its owner, eases a
 * hover fraction toward its target. OnPaint folds every visual input into one version number and
 * hands it to the shared surface together with PaintButton.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Solrovik {
    internal sealed class IceButton : Button {
        /// <summary>
        /// over and down follow the mouse; hot is the eased hover fraction, from 0 to 1, and it
        /// drives every hover tint.
        /// </summary>
        bool over, down; float hot = 0; readonly ControlSurface surface = new ControlSurface();
        public bool Selected, Primary, Navigation, Quiet, Card; public string Glyph; public float Pulse, UiScale = 1;
        public IceButton() {
            // Opaque together with the empty OnPaintBackground means PaintButton must cover the
            // whole client area itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            BackColor = Color.FromArgb(3, 15, 28); UseVisualStyleBackColor = false; ForeColor = Art.Text;
            Font = new Font("Segoe UI", 9F); Cursor = Cursors.Hand; FlatStyle = FlatStyle.Flat;
            // Setting the flat-style hover and press colours to BackColor stops the base button
            // from tinting itself over the custom paint.
            FlatAppearance.BorderSize = 0; FlatAppearance.MouseOverBackColor = BackColor;
            FlatAppearance.MouseDownBackColor = BackColor; AccessibleRole = AccessibleRole.PushButton;
        }
        /// <summary>
        /// Returns true only when hot moved and a repaint was queued, so the caller can tell
        /// whether anything is still animating.
        /// </summary>
        public bool Animate(float dt, bool reduced) {
            float target = over && Enabled ? 1 : 0, old = hot;
            // Closes a dt/0.15 share of the remaining gap, capped at all of it. With dt = 0.05 and
            // hot going from 0 to 1, hot becomes 0.333; with dt ≥ 0.15 it snaps straight to the
            // target.
            hot = reduced ? target : hot + (target - hot) * Math.Min(1, dt / .15F);
            // Snapping once within 0.01 of the target ends the easing; otherwise ever-smaller
            // steps would keep returning true and invalidating.
            if (Math.Abs(hot - target) < .01f) hot = target;
            if (old != hot) { Invalidate(); return true; }
            return false;
        }
        protected override void OnMouseEnter(EventArgs e) { over = true; base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { over = false; down = false; base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) {
            // Hot enters at a resolution of 1/1000 and Pulse at 1/20. Pulse counts only for
            // Primary buttons, since only they draw the pulsing line, so other buttons' versions
            // stay unchanged as Pulse advances.
            int version = Text.GetHashCode() ^ Font.GetHashCode() ^ ForeColor.ToArgb() ^ (Glyph ?? "").GetHashCode()
                ^ ((int)(hot * 1000) * 397) ^ (Primary ? (int)(Pulse * 20) * 31 : 0)
                ^ (Selected ? 1 : 0) ^ (Enabled ? 2 : 0) ^ (down ? 4 : 0) ^ (Focused && ShowFocusCues ? 8 : 0);
            surface.Paint(this, e.Graphics, PaintButton, version);
        }
        private void PaintButton(Graphics g) {
            GraphicsState state = g.Save();
            // The clip and the smoothing mode are undone by the Restore in finally, even if a
            // drawing call throws.
            try { g.SetClip(ClientRectangle, CombineMode.Intersect);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The body is inset by 3 px on the left and top and by 4 px on the right and bottom.
            RectangleF r = new RectangleF(3, 3, Width - 7, Height - 7);
            // Navigation and Quiet buttons skip the body fill. The gradient runs top to bottom,
            // and hover lifts the top colour: at hot = 1 a non-primary button starts at (17, 47,
            // 77).
            if (!Navigation && !Quiet) using (GraphicsPath p = Art.Shape(r, Primary ? 18 : 7))
                using (LinearGradientBrush b = new LinearGradientBrush(r, Primary && Enabled ? Color.FromArgb(8, 64 + (int)(hot * 20), 122)
                    : Color.FromArgb(10 + (int)(hot * 7), 31 + (int)(hot * 16), 52 + (int)(hot * 25)), Color.FromArgb(2, 10, 23), 90)) g.FillPath(b, p);
            if (!Navigation && !Quiet) Art.Frame(g, r, false, Primary);
            if (!Navigation && !Quiet && Primary) {
                RectangleF inner = r; inner.Inflate(-10, -9);
                // The inner outline's alpha goes from 150 at rest to 230 at full hover.
                using (GraphicsPath gp = Art.Shape(inner, 14)) using (Pen p = new Pen(Enabled ? Color.FromArgb(150 + (int)(80 * hot), 32, 183, 255) : Color.FromArgb(65, 87, 109), 2)) g.DrawPath(p, gp);
                // The sine keeps the bottom line's alpha between 60 and 160 as Pulse advances.
                if (Enabled) using (Pen p = new Pen(Color.FromArgb((int)(110 + 50 * Math.Sin(Pulse)), 20, 177, 255), 2)) g.DrawLine(p, 25, Height - 12, Width - 25, Height - 12); }
            // Flat entries show a backdrop only when selected or hovered; its top alpha is 24 for
            // Selected plus up to 24 for hover, so at most 48.
            if ((Navigation || Quiet) && (Selected || hot > 0)) using (GraphicsPath p = Art.Shape(new RectangleF(2, 2, Width - 4, Height - 4), 5))
                    using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, Color.FromArgb((int)((Selected ? 24 : 0) + hot * 24), 7, 105, 176), Color.FromArgb(0, 5, 60, 110), 90))
                        g.FillPath(b, p);
            if (Selected) using (Pen p = new Pen(Art.Cyan, 2)) g.DrawLine(p, 9, Height - 3, Width - 9, Height - 3);
            Color c = Enabled ? (Selected ? Color.FromArgb(150, 230, 255) : ForeColor) : Color.FromArgb(104, 131, 156);
            // At UiScale 1.5 a primary icon sits 42 px in and is 45 px square.
            int iconLeft = (int)((Primary ? 28 : 12) * UiScale), iconSize = (int)((Primary ? 30 : 19) * UiScale);
            // Card layout centres the icon horizontally and places its top at 12/91 of the height.
            // The sizes here use 91ths of the height as fractions.
            if (Glyph != null) Art.Icon(g, Glyph, Card ? new RectangleF(Width / 2F - 19 * UiScale, 12F * Height / 91, 38 * UiScale, 34 * UiScale) : new RectangleF(iconLeft, (Height - iconSize) / 2, iconSize, iconSize), Card ? ForeColor : Selected ? Art.Cyan : c);
            // Card text fills the band from 50/91 to 84/91 of the height. Otherwise the left inset
            // depends on whether there is a glyph, and a press shifts the text down 2 px.
            Rectangle textRect = Card ? new Rectangle((int)(8 * UiScale), Height * 50 / 91, Width - (int)(16 * UiScale), Height * 34 / 91)
                : new Rectangle((int)((Glyph == null ? 4 : Primary ? 64 : 36) * UiScale), down ? 2 : 0,
                    Width - (int)((Glyph == null ? 8 : Primary ? 82 : 42) * UiScale), Height);
            // Primary buttons draw a right-pointing triangle: its base is at x = 34, its tip at x
            // = 58, and it is 30 px tall, all before scaling.
            if (Primary) using (SolidBrush b = new SolidBrush(Enabled ? Color.FromArgb(220, 245, 255) : c))
                        g.FillPolygon(b, new[] { new Point((int)(34 * UiScale), Height / 2 - (int)(15 * UiScale)), new Point((int)(34 * UiScale), Height / 2 + (int)(15 * UiScale)), new Point((int)(58 * UiScale), Height / 2) });
            Art.TextAt(g, Text, Font, textRect, c, ContentAlignment.MiddleCenter);
            if (Focused && ShowFocusCues) using (Pen p = new Pen(Color.FromArgb(120, 160, 211, 241)) { DashStyle = DashStyle.Dot })
                        g.DrawRectangle(p, 7, 7, Width - 15, Height - 15); } finally { g.Restore(state); }
        }
        protected override void Dispose(bool disposing) {
            // The surface is owned by this button and is disposed only on the managed path.
            if (disposing) surface.Dispose();
            base.Dispose(disposing);
        }
    }
}
