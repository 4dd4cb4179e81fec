using System.Drawing.Drawing2D;
using TalneVel;

namespace X3;

// The settings dialog: game display, appearance packages, launcher behaviour and the install folder.
// OK applies through Apply(); Cancel leaves the caller's preferences and every file as they were.
sealed class X3SettingsForm : Form
{
    private static readonly Size Design = new(760, 720);
    private static readonly string[] Modes = ["Fullscreen", "Windowed", "Borderless"], Styles = ["omega", "standard"], Packages = ["enhanced", "classic", "preserve"];
    private static readonly Size[] CommonResolutions = [new(800, 600), new(1024, 768), new(1280, 720), new(1280, 800), new(1280, 1024), new(1366, 768), new(1440, 900), new(1600, 900), new(1680, 1050), new(1920, 1080), new(2560, 1440)];
    private readonly LauncherCore core;
    private readonly X3Preferences original;
    private readonly bool preview;
    private readonly List<(Control c, Rectangle r, float size)> layout = new();
    private readonly Dictionary<Control, Font> ownedFonts = new();
    private readonly List<Size> resolutions = new();
    internal readonly ComboBox displayMode = Combo(), resolution = Combo(), interfaceStyle = Combo(), graphicsPackage = Combo();
    internal readonly X3Remember compactLauncher = new(), minimizeOnPlay = new(), rememberLogin = new();
    private readonly Label folder = new() { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    private readonly X3Button change = new(), verify = new(), ok = new(), cancel = new(), close = new();
    private readonly string loadedMode = "Windowed";
    private readonly Size loadedSize = new(1024, 768);
    private string? pendingRoot;
    private float scale = 1;

    internal X3SettingsForm(LauncherCore core, X3Preferences preferences, bool preview)
    {
        this.core = core; original = preferences; this.preview = preview; Result = preferences.Copy();
        AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.None; DoubleBuffered = true;
        ShowInTaskbar = false; MinimizeBox = MaximizeBox = false; KeyPreview = true;
        BackColor = X3Art.Ink; ForeColor = X3Art.Light; Text = T("settings"); StartPosition = FormStartPosition.CenterParent;
        try
        {
            var game = core.LoadGameSettings();
            loadedMode = game.DisplayMode; loadedSize = new(game.Width, game.Height);
        }
        catch (Exception ex) { OmegaDiagnosticJournal.Record(DiagnosticOperation.SaveSettings, ex); }

        displayMode.Items.AddRange([T("fullscreen"), T("windowed"), T("borderless")]);
        displayMode.SelectedIndex = Math.Max(0, Array.IndexOf(Modes, loadedMode));
        resolutions.AddRange(CommonResolutions);
        if (!resolutions.Contains(loadedSize)) resolutions.Add(loadedSize);
        resolutions.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height));
        foreach (var size in resolutions) resolution.Items.Add($"{size.Width} × {size.Height}");
        resolution.SelectedIndex = resolutions.IndexOf(loadedSize);
        displayMode.Enabled = resolution.Enabled = core.HasClientFiles;
        interfaceStyle.Items.AddRange([T("styleOmega"), T("styleStandard")]);
        interfaceStyle.SelectedIndex = Math.Max(0, Array.IndexOf(Styles, preferences.InterfaceStyle));
        graphicsPackage.Items.AddRange([T("graphicsEnhanced"), T("graphicsClassic"), T("graphicsPreserve")]);
        graphicsPackage.SelectedIndex = Math.Max(0, Array.IndexOf(Packages, preferences.GraphicsPackage));
        compactLauncher.Text = T("compactLauncher"); compactLauncher.Checked = preferences.CompactLauncher;
        minimizeOnPlay.Text = T("minimizeOnPlay"); minimizeOnPlay.Checked = preferences.MinimizeOnPlay;
        rememberLogin.Text = T("remember"); rememberLogin.Checked = preferences.RememberLogin;
        folder.Text = core.LauncherDir; folder.BackColor = X3Art.Field; folder.ForeColor = X3Art.Ice; folder.Padding = new Padding(6, 0, 6, 0);
        change.Text = T("changeFolder"); change.Click += (_, _) => ChooseFolder();
        verify.Text = T("verify"); verify.Glyph = "refresh"; verify.Click += (_, _) => Confirm(true);
        ok.Text = T("ok"); ok.Gold = true; ok.Click += (_, _) => Confirm(false);
        cancel.Text = T("cancel"); cancel.DialogResult = DialogResult.Cancel;
        close.Bare = true; close.Glyph = "close"; close.AccessibleName = T("close"); close.DialogResult = DialogResult.Cancel;
        AcceptButton = ok; CancelButton = cancel;

        Add(close, new(700, 10, 48, 42), 20);
        Add(displayMode, new(380, 84, 340, 36), 19); Add(resolution, new(380, 134, 340, 36), 19);
        Add(interfaceStyle, new(380, 220, 340, 36), 19); Add(graphicsPackage, new(380, 270, 340, 36), 19);
        Add(compactLauncher, new(40, 330, 680, 34), 19); Add(minimizeOnPlay, new(40, 370, 680, 34), 19); Add(rememberLogin, new(40, 410, 680, 34), 19);
        Add(folder, new(40, 498, 520, 42), 16); Add(change, new(575, 498, 145, 42), 18);
        Add(verify, new(40, 570, 320, 46), 18);
        Add(cancel, new(240, 646, 200, 54), 20); Add(ok, new(460, 646, 260, 54), 24);
        ScaleTo(1);
    }

    internal X3Preferences Result { get; private set; }
    internal bool RootChanged { get; private set; }
    internal bool AppearanceChanged { get; private set; }
    internal bool RequestVerify { get; private set; }

    private string T(string key) => X3Text.Get(key, original.Language);

    private static ComboBox Combo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = X3Art.Field, ForeColor = X3Art.Light };

    private void Add(Control control, Rectangle bounds, float size)
    {
        layout.Add((control, bounds, size));
        Controls.Add(control);
    }

    internal void ScaleTo(float factor)
    {
        scale = factor > 0 ? factor : 1;
        SuspendLayout();
        ClientSize = new((int)(Design.Width * scale), (int)(Design.Height * scale));
        foreach (var item in layout)
        {
            var r = item.r;
            item.c.Bounds = new Rectangle((int)(r.X * scale), (int)(r.Y * scale), (int)(r.Width * scale), (int)(r.Height * scale));
            var font = new Font("Segoe UI", Math.Max(8, item.size * scale), item.c == ok ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            ownedFonts.TryGetValue(item.c, out var previous);
            item.c.Font = font; ownedFonts[item.c] = font; previous?.Dispose();
            if (item.c is X3Button button) button.UiScale = scale;
        }
        ResumeLayout();
        Invalidate();
    }

    // What OK applies: the edited copy, the game's display settings and a chosen folder.
    internal void Apply()
    {
        var result = original.Copy();
        result.InterfaceStyle = Styles[Math.Max(0, interfaceStyle.SelectedIndex)];
        result.GraphicsPackage = Packages[Math.Max(0, graphicsPackage.SelectedIndex)];
        result.CompactLauncher = compactLauncher.Checked;
        result.MinimizeOnPlay = minimizeOnPlay.Checked;
        result.RememberLogin = rememberLogin.Checked;
        if (!result.RememberLogin) result.RememberPassword = false;
        if (!preview)
        {
            if (pendingRoot != null)
            {
                try { X3Install.SelectRoot(core, pendingRoot); }
                catch (InvalidOperationException) { throw new InvalidOperationException(T("folderConflict")); }
                RootChanged = true;
                pendingRoot = null;
            }
            if (core.HasClientFiles)
            {
                var mode = Modes[Math.Max(0, displayMode.SelectedIndex)];
                var size = resolutions[Math.Max(0, resolution.SelectedIndex)];
                if (mode != loadedMode) core.SaveDisplayMode(mode);
                if (size != loadedSize) core.SaveResolution(size.Width, size.Height);
            }
            result.Save();
        }
        AppearanceChanged = result.InterfaceStyle != original.InterfaceStyle || result.GraphicsPackage != original.GraphicsPackage;
        Result = result;
    }

    private void Confirm(bool verifyFiles)
    {
        try
        {
            Apply();
            RequestVerify = verifyFiles;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            OmegaDiagnosticJournal.Record(DiagnosticOperation.SaveSettings, ex);
            MessageBox.Show(this, T("failed") + "\n" + ex.Message, T("settings"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = T("installFolderHint"), ShowNewFolderButton = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            pendingRoot = X3Install.ResolveSelectedRoot(dialog.SelectedPath);
            folder.Text = pendingRoot;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, T("failed") + "\n" + ex.Message, T("settings"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        var state = g.Save();
        try
        {
            g.Clear(X3Art.Ink); g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(scale, scale);
            using (var line = new Pen(X3Art.Border)) { g.DrawRectangle(line, 0, 0, Design.Width - 1, Design.Height - 1); g.DrawLine(line, 0, 62, Design.Width, 62); g.DrawLine(line, 40, 318, 720, 318); g.DrawLine(line, 40, 456, 720, 456); g.DrawLine(line, 0, 630, Design.Width, 630); }
            X3Art.Icon(g, "gear", new RectangleF(36, 16, 30, 30), X3Art.Gold);
            X3Art.Text(g, T("settings"), new RectangleF(80, 10, 560, 42), 24, X3Art.Ice, true);
            X3Art.Text(g, T("displayMode"), new RectangleF(40, 84, 330, 36), 19);
            X3Art.Text(g, T("resolution"), new RectangleF(40, 134, 330, 36), 19);
            if (!core.HasClientFiles) X3Art.Text(g, T("clientSettingsHint"), new RectangleF(40, 176, 680, 28), 15, X3Art.Ice);
            X3Art.Text(g, T("interfaceStyle"), new RectangleF(40, 220, 330, 36), 19);
            X3Art.Text(g, T("graphicsPackage"), new RectangleF(40, 270, 330, 36), 19);
            X3Art.Text(g, T("installFolder"), new RectangleF(40, 462, 680, 32), 19, X3Art.Ice);
        }
        finally { g.Restore(state); }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) { foreach (var font in ownedFonts.Values) font.Dispose(); ownedFonts.Clear(); }
    }
}
