/*
 * Game options are five integer settings, stored as DWORD values under a current-user registry
 * key. Saving validates the ranges, writes the values, re-reads them through a fresh handle, and
 * on any failure restores the earlier values before rethrowing. Launcher preferences are kept as
 * JSON in local application data, with defaults whenever loading fails. Two restyled controls
 * follow: a self-painted checkbox and an owner-drawn drop-down list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
namespace Solrovik {
    public sealed class GameOptions {
        /// <summary>
        /// These defaults equal the fallbacks that Load uses for missing values.
        /// </summary>
        public int Resolution = 1, WindowMode = 1, SoundOnOff = 1, MusicOnOff, ColorDepth;
        /// <summary>
        /// Every field is an int, so the shallow clone is fully independent of the original.
        /// </summary>
        public GameOptions Copy() { return (GameOptions)MemberwiseClone(); }
    }
    public sealed class GameSettingsStore {
        public const string ClientKey = @"Software\MuSolrovik\Config";
        /// <summary>
        /// Resolution holds an index into this list, and Save rejects any index outside it.
        /// </summary>
        public static readonly string[] Resolutions = { "800 × 480", "1024 × 600", "1200 × 768", "1280 × 720", "1364 × 768",
            "1400 × 900", "1600 × 900", "1920 × 900", "1920 × 1080 (Full HD)" };
        readonly string path;
        public GameSettingsStore() : this(ClientKey) { }
        public GameSettingsStore(string registryPath) { path = registryPath; }
        /// <summary>
        /// Only a DWORD comes back as an int. A missing key, a missing value, or any other value
        /// type yields the fallback.
        /// </summary>
        static int Read(RegistryKey key, string name, int fallback) {
            object v = key == null ? null : key.GetValue(name, null);
            return v is int ? (int)v : fallback;
        }
        public GameOptions Load() {
            // If the key does not exist yet, k is null and every field takes its default.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path)) {
                return new GameOptions { Resolution = Read(k, "Resolution", 1), WindowMode = Read(k, "WindowMode", 1),
                    SoundOnOff = Read(k, "SoundOnOff", 1), MusicOnOff = Read(k, "MusicOnOff", 0),
                    ColorDepth = Read(k, "ColorDepth", 0) };
            }
        }
        /// <summary>
        /// This one name-to-value map drives the writes, the backup and the verification, so the
        /// three cannot drift apart.
        /// </summary>
        private static Dictionary<string, int> Values(GameOptions v) {
            return new Dictionary<string, int> { { "Resolution", v.Resolution }, { "WindowMode", v.WindowMode },
                { "SoundOnOff", v.SoundOnOff }, { "MusicOnOff", v.MusicOnOff }, { "ColorDepth", v.ColorDepth } };
        }
        public void Save(GameOptions v) {
            // Resolution must be a valid index; each of the other four settings must be 0 or 1.
            if (v.Resolution < 0 || v.Resolution >= Resolutions.Length || v.WindowMode < 0 || v.WindowMode > 1
                || v.SoundOnOff < 0 || v.SoundOnOff > 1 || v.MusicOnOff < 0 || v.MusicOnOff > 1 || v.ColorDepth < 0 || v.ColorDepth > 1)
                throw new InvalidDataException("Configuração de jogo inválida.");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path)) {
                Dictionary<string, int> values = Values(v);
                // Old values and their registry kinds are captured before anything is written, so
                // a rollback restores the original type as well.
                Dictionary<string, object> backup = new Dictionary<string, object>();
                Dictionary<string, RegistryValueKind> kinds = new Dictionary<string, RegistryValueKind>();
                foreach (KeyValuePair<string, int> pair in values) {
                    backup[pair.Key] = k.GetValue(pair.Key, null);
                    if (backup[pair.Key] != null) kinds[pair.Key] = k.GetValueKind(pair.Key);
                }
                try {
                    foreach (KeyValuePair<string, int> pair in values) k.SetValue(pair.Key, pair.Value, RegistryValueKind.DWord);
                    k.Flush();
                    // Reading back with −1 as the fallback means a missing or non-DWORD value can
                    // never match a valid setting.
                    using (RegistryKey reread = Registry.CurrentUser.OpenSubKey(path))
                        foreach (KeyValuePair<string, int> pair in values)
                            if (Read(reread, pair.Key, -1) != pair.Value) throw new IOException("A configuração não persistiu: " + pair.Key);
                } catch {
                    // Values that did not exist before are deleted; the others are written back
                    // with their old kind.
                    foreach (KeyValuePair<string, object> pair in backup) {
                        if (pair.Value == null) k.DeleteValue(pair.Key, false);
                        else k.SetValue(pair.Key, pair.Value, kinds[pair.Key]);
                    }
                    // The bare throw rethrows the original exception once the rollback has been
                    // flushed.
                    k.Flush(); throw;
                }
            }
        }
    }
    public sealed class LauncherPreferences {
        public bool ReducedMotion;
        public static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuSolrovik", "launcher.json"); } }
        /// <summary>
        /// A missing file gives defaults; an unreadable or unparsable one also gives defaults
        /// (ReducedMotion false) instead of failing.
        /// </summary>
        public static LauncherPreferences Load() { try { return File.Exists(PathName) ? Core.Json().Deserialize<LauncherPreferences>(File.ReadAllText(PathName)) : new LauncherPreferences(); } catch { return new LauncherPreferences(); } }
        /// <summary>
        /// The folder is created first, because the write needs the directory to exist.
        /// </summary>
        public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(PathName)); Core.AtomicText(PathName, Core.Json().Serialize(this)); }
    }
    internal sealed class IceCheck : CheckBox { public IceCheck() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        ForeColor = Art.Text; BackColor = Color.FromArgb(5, 19, 35); Font = new Font("Segoe UI", 8.5F); Cursor = Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs e) { Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The 14 px box is vertically centred. The check mark's three points and the text
            // starting at x = 25 are laid out against it.
            Rectangle r = new Rectangle(2, Height / 2 - 7, 14, 14);
            using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Checked ? Color.FromArgb(0, 151, 235) : Color.FromArgb(4, 20, 36), Color.FromArgb(0, 35, 75), 90)) g.FillRectangle(b, r);
            using (Pen p = new Pen(Checked ? Art.Cyan : Art.Muted)) g.DrawRectangle(p, r);
            if (Checked) using (Pen p = new Pen(Art.Text, 1.5F)) g.DrawLines(p, new[] { new Point(5, Height / 2), new Point(8, Height / 2 + 3), new Point(14, Height / 2 - 4) });
            TextRenderer.DrawText(g, Text, Font, new Rectangle(25, 0, Width - 25, Height), Enabled ? Art.Text : Art.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, ClientRectangle); } }
    internal sealed class IceCombo : ComboBox { public IceCombo() { DropDownStyle = ComboBoxStyle.DropDownList; DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat; BackColor = Color.FromArgb(3, 17, 31); ForeColor = Art.Text; Font = new Font("Segoe UI", 8.5F); ItemHeight = 22; IntegralHeight = false; DropDownHeight = 205; }
        /// <summary>
        /// An index below 0 arrives when there is no item to draw.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e) { if (e.Index < 0) return; using (SolidBrush b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(8, 64, 108) : BackColor)) e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, new Rectangle(e.Bounds.X + 5, e.Bounds.Y, e.Bounds.Width - 5, e.Bounds.Height), ForeColor, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter); e.DrawFocusRectangle(); }
        /// <summary>
        /// After default handling of WM_PAINT, WM_PRINT or WM_PRINTCLIENT, the arrow area is
        /// overpainted with a border and a chevron. The print messages supply their target device
        /// context in WParam, so drawing goes there when it is present.
        /// </summary>
        protected override void WndProc(ref Message m) { base.WndProc(ref m); if ((m.Msg == 0xF || m.Msg == 0x317 || m.Msg == 0x318) && Width > 0 && Height > 0)
            using (Graphics g = m.Msg == 0xF || m.WParam == IntPtr.Zero ? Graphics.FromHwnd(Handle) : Graphics.FromHdc(m.WParam)) { using (SolidBrush b = new SolidBrush(BackColor)) g.FillRectangle(b, Width - 22, 1, 21, Height - 2);
                using (Pen p = new Pen(Color.FromArgb(80, 125, 161))) { g.DrawRectangle(p, 0, 0, Width - 1, Height - 1); g.DrawLines(p, new[] { new Point(Width - 16, Height / 2 - 2), new Point(Width - 11, Height / 2 + 3), new Point(Width - 6, Height / 2 - 2) }); } } } }
}
