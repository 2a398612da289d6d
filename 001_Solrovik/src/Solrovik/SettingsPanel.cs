/*
 * A settings dialog that edits a GameOptions draft across four tabs and writes it through
 * GameSettingsStore and LauncherPreferences. Reload builds the draft, either loaded from the store
 * or a fixed preview default, and opens tab 0. Each SelectTab first copies the current tab's
 * control values back into the draft (ReadDraft), then disposes those controls and creates the new
 * tab's controls from the draft. So the draft, not the controls, is the state shared between tabs,
 * Save and Restore Defaults. The background is a bitmap cached per size and shared by
 * OnPaintBackground and PaintBackdrop.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Solrovik
{
    sealed class SettingsPanel : Panel, ISceneBackground
    {
        private readonly bool preview; private readonly LauncherPreferences preferences; private GameOptions draft;
        private readonly GameSettingsStore store = new GameSettingsStore(); private readonly Panel content = new Panel();
        private readonly IceButton[] tabs = new IceButton[4]; private IceCombo resolution, window, depth; private IceCheck sound, music, reduced;
        private Label feedback; private int tab; private float tabProgress = 1; private bool draftReduced; private Bitmap tabSnapshot, panelSurface;
        public event EventHandler Dismissed, MotionChanged;
        public SettingsPanel(bool isPreview, LauncherPreferences prefs)
        {
            preview = isPreview; preferences = prefs; DoubleBuffered = true; SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            BackColor = Color.FromArgb(4, 17, 32); Size = new Size(440, 294); AccessibleName = "Configurações do MU Solrovik";
            AddLabel("CONFIGURAÇÕES", 44, 14, 310, 22, 10, Art.Text);
            IceButton close = new IceButton { Glyph = "close", Quiet = true, Bounds = new Rectangle(398, 8, 32, 31), AccessibleName = "Fechar configurações" };
            close.Click += delegate { Dismiss(); }; Controls.Add(close);
            string[] names = { "Vídeo", "Gráficos", "Áudio", "Avançado" }, glyphs = { "video", "gear", "audio", "shield" };
            for (int i = 0; i < 4; i++) { int index = i; tabs[i] = new IceButton { Text = names[i], Glyph = glyphs[i], Navigation = true, Bounds = new Rectangle(12, 49 + i * 37, 112, 35) }; tabs[i].Click += delegate { SelectTab(index); }; Controls.Add(tabs[i]); }
            content.Bounds = new Rectangle(137, 52, 287, 169); content.BackColor = Color.FromArgb(5, 19, 35); Controls.Add(content);
            // While a snapshot is held, it is drawn stretched over the content area with its alpha
            // multiplied by tabProgress (0 is invisible, 1 is opaque).
            content.Paint += delegate(object s, PaintEventArgs e) { if (tabSnapshot != null) using (ImageAttributes attr = new ImageAttributes()) { attr.SetColorMatrix(new ColorMatrix { Matrix33 = tabProgress }); e.Graphics.DrawImage(tabSnapshot, content.ClientRectangle, 0, 0, tabSnapshot.Width, tabSnapshot.Height, GraphicsUnit.Pixel, attr); } };
            feedback = AddLabel("", 141, 222, 282, 20, 8, Art.Muted);
            IceButton defaults = new IceButton { Text = "Restaurar Padrões", Glyph = "refresh", Bounds = new Rectangle(14, 250, 167, 30) };
            // The control fields are nulled before SelectTab, because SelectTab calls ReadDraft
            // first and would otherwise copy the old on-screen values into the fresh default
            // draft. The current tab is rebuilt to show the defaults, and nothing is stored until
            // Save.
            defaults.Click += delegate { ReadDraft(); resolution = window = depth = null; sound = music = reduced = null; draft = new GameOptions(); draftReduced = false; SelectTab(tab); feedback.Text = "Padrões carregados. Salve para aplicar."; }; Controls.Add(defaults);
            IceButton cancel = new IceButton { Text = "Cancelar", Bounds = new Rectangle(263, 250, 77, 30) }; cancel.Click += delegate { Dismiss(); }; Controls.Add(cancel);
            IceButton save = new IceButton { Text = "Salvar", Selected = true, Bounds = new Rectangle(346, 250, 78, 30) }; save.Click += delegate { Save(); }; Controls.Add(save);
        }
        /// <summary>
        /// Nulling the control fields keeps the following SelectTab from writing the previous
        /// session's controls into the new draft. Preview mode never reads the store and starts
        /// from Resolution 8 in window mode 0.
        /// </summary>
        public void Reload() { resolution = window = depth = null; sound = music = reduced = null; draft = preview ? new GameOptions { Resolution = 8, WindowMode = 0 } : store.Load(); draftReduced = preferences.ReducedMotion; feedback.Text = preview ? "Prévia: as alterações não serão gravadas." : ""; SelectTab(0); }
        private Label AddLabel(string text, int x, int y, int w, int h, float size, Color color) { Label label = new SceneLabel { Text = text, Bounds = new Rectangle(x, y, w, h), Font = new Font("Segoe UI", size), ForeColor = color }; Controls.Add(label); return label; }
        private void TextLine(string text, int y, int h, float size, Color color, int width = 273) { content.Controls.Add(new SceneLabel { Text = text, Bounds = new Rectangle(5, y, width, h), ForeColor = color, Font = new Font("Segoe UI", size) }); }
        /// <summary>
        /// A stored value outside the item range leaves the combo unselected (index -1). ReadDraft
        /// skips -1, so for example a Resolution of 99 survives a save unchanged.
        /// </summary>
        private IceCombo Combo(string[] items, int value, int y) { IceCombo combo = new IceCombo { Bounds = new Rectangle(116, y, 161, 26) }; combo.Items.AddRange(items); combo.SelectedIndex = value >= 0 && value < items.Length ? value : -1; content.Controls.Add(combo); combo.BringToFront(); return combo; }
        private IceCheck Check(string text, int y, bool selected) { IceCheck check = new IceCheck { Text = text, Bounds = new Rectangle(5, y, 273, 26), Checked = selected }; content.Controls.Add(check); return check; }
        /// <summary>
        /// Only fields whose control exists on the currently built tab are copied, so values set on
        /// other tabs stay as they were.
        /// </summary>
        private void ReadDraft() { if (draft == null) return; if (resolution != null && resolution.SelectedIndex >= 0) draft.Resolution = resolution.SelectedIndex; if (window != null && window.SelectedIndex >= 0) draft.WindowMode = window.SelectedIndex; if (depth != null && depth.SelectedIndex >= 0) draft.ColorDepth = depth.SelectedIndex; if (sound != null) draft.SoundOnOff = sound.Checked ? 1 : 0; if (music != null) draft.MusicOnOff = music.Checked ? 1 : 0; if (reduced != null) draftReduced = reduced.Checked; }
        private void SelectTab(int index)
        {
            // ReadDraft must run before the controls are disposed, or the edits on the tab being
            // left would be lost.
            ReadDraft(); FinishTabTransition(); tab = index;
            while (content.Controls.Count > 0) using (content.Controls[0].Font) content.Controls[0].Dispose();
            resolution = window = depth = null; sound = music = reduced = null;
            for (int i = 0; i < 4; i++) { tabs[i].Selected = i == tab; tabs[i].Invalidate(); }
            if (draft == null) draft = new GameOptions();
            if (index == 0)
            {
                TextLine("Configurações de Vídeo", 0, 23, 9f, Art.Text, 273);
                TextLine("Resolução:", 34, 24, 8.5f, Art.Muted, 105); resolution = Combo(GameSettingsStore.Resolutions, draft.Resolution, 30);
                TextLine("Modo de Exibição:", 72, 24, 8.5f, Art.Muted, 105); window = Combo(new[] { "Tela Cheia", "Modo Janela" }, draft.WindowMode, 68);
                TextLine("Aplicadas na próxima abertura do jogo.", 116, 28, 8.5f, Art.Muted, 273);
            }
            else if (index == 1)
            {
                TextLine("Configurações de Gráficos", 0, 23, 9f, Art.Text, 273);
                TextLine("Profundidade de cor:", 38, 28, 8.5f, Art.Muted, 105); depth = Combo(new[] { "16 bits", "32 bits" }, draft.ColorDepth, 34);
                TextLine("VSync é controlado pelo próprio cliente.\nPartículas e renderização não possuem\nopções externas nesta versão.", 88, 74, 8.5f, Art.Muted, 273);
            }
            else if (index == 2)
            {
                TextLine("Configurações de Áudio", 0, 23, 9f, Art.Text, 273);
                sound = Check("Efeitos sonoros", 35, draft.SoundOnOff == 1); music = Check("Música do jogo", 72, draft.MusicOnOff == 1);
                TextLine("Aplicadas na próxima abertura do jogo.", 122, 28, 8.5f, Art.Muted, 273);
            }
            else
            {
                TextLine("Preferências do Launcher", 0, 23, 9f, Art.Text, 273);
                reduced = Check("Reduzir movimento e efeitos", 30, draftReduced);
                TextLine("Efeitos suspensos quando a janela\nfica inativa ou minimizada.", 67, 42, 8.5f, Art.Muted, 273);
            }
            // The layout coordinates assume a 287-pixel-wide content area. For example, a width of
            // 430.5 gives a scale of 1.5, so an 8.5 pt label becomes 12.75 pt. The old font is
            // disposed by the using once the new one is assigned.
            float scale = content.Width / 287f;
            if (Math.Abs(scale - 1) > .01f) foreach (Control c in content.Controls) { c.Scale(new SizeF(scale, scale)); using (c.Font) c.Font = new Font(c.Font.FontFamily, c.Font.Size * scale, c.Font.Style); IceButton b = c as IceButton; if (b != null) b.UiScale = scale; }
            content.Invalidate();
        }
        private void Save()
        {
            ReadDraft();
            // Preview mode reports success text but writes nothing.
            if (preview) { feedback.Text = "Prévia: nenhuma configuração foi gravada."; return; }
            // The store is written before the preferences, and an exception stops every later
            // step. MotionChanged fires only after both saves succeed.
            try { store.Save(draft); preferences.ReducedMotion = draftReduced; preferences.Save(); feedback.Text = "Configurações salvas e conferidas."; if (MotionChanged != null) MotionChanged(this, EventArgs.Empty); } catch (Exception ex) { feedback.Text = "Não foi possível salvar."; MessageBox.Show(this, ex.Message, "Configurações do Solrovik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
        }
        public void Dismiss() { if (Dismissed != null) Dismissed(this, EventArgs.Empty); }
        private void FinishTabTransition()
        {
            if (tabSnapshot != null) { tabSnapshot.Dispose(); tabSnapshot = null; }
            tabProgress = 1; foreach (Control c in content.Controls) c.Visible = true;
        }
        public void Animate(float dt, bool reducedMotion)
        {
            foreach (Control c in Controls) { IceButton b = c as IceButton; if (b != null) b.Animate(dt, reducedMotion); }
            // A transition lasts 0.18 s: with dt = 0.06 each tick adds one third, so three ticks
            // end it. Reduced motion jumps straight to the end.
            if (tabSnapshot != null) { tabProgress = reducedMotion ? 1 : Math.Min(1, tabProgress + dt / .18f); if (tabProgress >= 1) FinishTabTransition(); content.Invalidate(); }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (tabSnapshot != null) { tabSnapshot.Dispose(); tabSnapshot = null; }
                if (panelSurface != null) { panelSurface.Dispose(); panelSurface = null; }
            }
            base.Dispose(disposing);
        }
        private void EnsurePanelSurface()
        {
            // Sizes under 8 pixels get no surface, and both paint paths then draw nothing.
            if (Width < 8 || Height < 8) return;
            // The bitmap is rebuilt only when the size changes, so repeated paints reuse one
            // rendering.
            if (panelSurface != null && panelSurface.Size == ClientSize) return;
            if (panelSurface != null) panelSurface.Dispose();
            panelSurface = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(panelSurface))
            {
                graphics.Clear(BackColor); graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush fill = new LinearGradientBrush(ClientRectangle, Color.FromArgb(7, 28, 48), Color.FromArgb(3, 13, 26), 90f)) graphics.FillRectangle(fill, ClientRectangle);
                Art.Frame(graphics, new RectangleF(3, 3, Width - 7, Height - 7), false, true);
                // The divider and icon coordinates below are in the 440×294 design space. The
                // transform stretches them to the real size, for example a width of 880 doubles
                // every x.
                graphics.ScaleTransform(Width / 440f, Height / 294f);
                using (Pen divider = new Pen(Color.FromArgb(55, 112, 155))) { graphics.DrawLine(divider, 12, 42, 428, 42); graphics.DrawLine(divider, 129, 49, 129, 235); graphics.DrawLine(divider, 12, 242, 428, 242); }
                Art.Icon(graphics, "gear", new RectangleF(19, 15, 20, 20), Art.Text);
            }
        }
        /// <summary>
        /// Copies the source region of the cached surface to the origin of the caller's graphics. A
        /// caller can then draw the part of this panel's background that lies under that region.
        /// </summary>
        public void PaintBackdrop(Graphics g, Rectangle source) { EnsurePanelSurface(); if (panelSurface != null) g.DrawImage(panelSurface, new Rectangle(Point.Empty, source.Size), source, GraphicsUnit.Pixel); }
        /// <summary>
        /// Painting the cached bitmap replaces the default background fill.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { EnsurePanelSurface(); if (panelSurface != null) e.Graphics.DrawImageUnscaled(panelSurface, 0, 0); }
    }
}
