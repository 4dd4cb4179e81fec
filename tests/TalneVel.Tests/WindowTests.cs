/*
 * Exercises the WinForms launcher window, its settings dialog, stored preferences, the remembered
 * password and the diagnostic report. WithCore gives each test a LauncherCore over a fresh temp
 * folder with OMEGA_LOCAL_TEST set. It deletes the preferences file and the remembered-password
 * file before and after each test, since both sit at the fixed location of X3Preferences.FilePath
 * rather than in that folder. With client: true it also puts an empty RF_Online.bin into the
 * client folder.
 */
using System.Text.Json;
using MiniLauncher.Helper;

namespace TalneVel.Tests;

public class WindowTests
{
    // Every key X3LauncherForm and LauncherAppearance look up.
    private static readonly string[] FormKeys =
    [
        "account", "busy", "close", "community", "credentials", "diagnostics", "downloadReport", "failed", "folderConflict", "forgot",
        "installFolderHint", "login", "loginHint", "minimizeWindow", "online", "password", "passwordHint", "passwordSaveFailed", "play",
        "remember", "rememberPassword", "reportFailed", "reportSaved", "server", "settings", "slogan", "status", "verify",
        "checking", "update", "downloading", "checkingFiles", "verifyingFiles", "retryingDownload", "installingFiles", "cleaningFiles",
        "securityCheck", "ready", "launching", "launched", "offline", "scheduled", "unavailable", "closeGame", "showPassword", "hidePassword"
    ];

    private static string PasswordPath => Path.Combine(Path.GetDirectoryName(X3Preferences.FilePath)!, "remembered-password.bin");

    private static void WithCore(Action<LauncherCore> test, bool client = false)
    {
        var dir = Path.Combine(Path.GetTempPath(), "x3-window-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The working directory is restored in finally, so a form or core that changes it does not
        // affect later tests.
        var cwd = Environment.CurrentDirectory;
        Environment.SetEnvironmentVariable("OMEGA_LOCAL_TEST", "1");
        File.Delete(X3Preferences.FilePath);
        File.Delete(PasswordPath);
        try
        {
            var core = new LauncherCore(dir);
            if (client)
            {
                Directory.CreateDirectory(core.ClientDir);
                File.WriteAllText(Path.Combine(core.ClientDir, "RF_Online.bin"), "");
            }
            test(core);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            File.Delete(X3Preferences.FilePath);
            File.Delete(PasswordPath);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void FullAndCompactWindowsDrawEveryTextInEachLanguage()
    {
        foreach (var language in new[] { "RU", "EN", "ZH" })
            Assert.All(FormKeys, key => Assert.NotEqual(key, X3Text.Get(key, language)));
        Assert.Equal(X3Text.Get("play", "RU"), X3Text.Get("play", "DE"));
        WithCore(core =>
        {
            foreach (var language in new[] { "RU", "EN", "ZH" })
                foreach (var mini in new[] { false, true })
                {
                    var png = Path.Combine(core.LauncherDir, $"{language}-{mini}.png");
                    using (var form = new X3LauncherForm(core, true, language, mini)) form.RenderTo(png);
                    using var image = Image.FromFile(png);
                    // Ratios are compared to one decimal place: compact 820/650 ≈ 1.26 rounds to
                    // 1.3, full 1670/940 ≈ 1.78 rounds to 1.8.
                    Assert.Equal(mini ? 820.0 / 650 : 1670.0 / 940, (double)image.Width / image.Height, 1);
                }
            new X3Preferences { Language = "ZH" }.Save();
            // A form built without a language is expected to take the one just saved in
            // preferences.
            using var next = new X3LauncherForm(core);
            Assert.Equal("ZH", next.Language);
        });
    }

    [Fact]
    public void RememberedLoginAndPasswordReachTheNextWindow()
    {
        WithCore(core =>
        {
            using (var form = new X3LauncherForm(core))
            {
                var boxes = form.Controls.OfType<X3TextBox>().ToArray();
                var ticks = form.Controls.OfType<X3Remember>().ToArray();
                boxes[0].Text = "alice";
                // The second tick keeps the password; it is checked before the password is typed,
                // and closing the form stores both for the next form.
                ticks[1].Checked = true;
                boxes[1].Text = "s3cret";
                form.Close();
            }
            using (var form = new X3LauncherForm(core))
            {
                var boxes = form.Controls.OfType<X3TextBox>().ToArray();
                Assert.Equal(("alice", "s3cret"), (boxes[0].Text, boxes[1].Text));
                // Clearing that tick and disposing the form must erase alice's stored password, so
                // Read gives "".
                form.Controls.OfType<X3Remember>().ToArray()[1].Checked = false;
            }
            Assert.Equal("", RememberedPassword.Read(PasswordPath, "x3", "alice"));
        });
    }

    [Fact]
    public void SettingsReachTheGameIniAndReportAppearanceChanges()
    {
        WithCore(core =>
        {
            var preferences = new X3Preferences();
            using var dialog = new X3SettingsForm(core, preferences, false);
            dialog.displayMode.SelectedIndex = 1;
            dialog.resolution.SelectedIndex = 0;
            dialog.interfaceStyle.SelectedIndex = 1;
            dialog.compactLauncher.Checked = true;
            // Index 1 is expected to be Windowed and index 0 to be 800×600 in the game ini; the
            // style and compact flag go to the saved preferences, while the object passed in keeps
            // "omega".
            dialog.Apply();
            var ini = new IniDocument(core.SettingsPath);
            Assert.Equal(("Windowed", 800, 600), (ini.Read("Launcher", "DisplayMode", ""), ini.ReadInt("RenderState", "ScreenXSize", 0), ini.ReadInt("RenderState", "ScreenYSize", 0)));
            Assert.True(dialog.AppearanceChanged);
            Assert.Equal(("standard", true), (X3Preferences.Load().InterfaceStyle, X3Preferences.Load().CompactLauncher));
            Assert.Equal("omega", preferences.InterfaceStyle);
        }, client: true);
    }

    [Fact]
    public void DownloadReportHoldsDownloadEventsAndServerStatus()
    {
        var path = Path.Combine(Path.GetTempPath(), "x3-report-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            LauncherDownloadDiagnostics.Begin();
            LauncherDownloadDiagnostics.Record(new UpdateProgress(1, 2, "Downloading", 0.5, "Data/a.bin", 5, 10, 100));
            OmegaDiagnosticJournal.Record(DiagnosticOperation.SaveReport, new IOException());
            // The report is saved as JSON and parsed back to check that the download stage, the
            // SaveReport event and the 7 players online survive.
            OmegaDiagnostics.Save(path, new { Schema = 1, Download = LauncherDownloadDiagnostics.Snapshot(), Events = OmegaDiagnosticJournal.Snapshot(), ServerStatus = new LauncherServerStatusResult("online", 7, "fresh", null, null) });
            using var report = JsonDocument.Parse(File.ReadAllText(path));
            var root = report.RootElement;
            Assert.Equal("Downloading", root.GetProperty("Download").GetProperty("Stage").GetString());
            Assert.Contains(root.GetProperty("Events").EnumerateArray(), e => e.GetProperty("Operation").GetString() == "SaveReport");
            Assert.Equal(7, root.GetProperty("ServerStatus").GetProperty("PlayersOnline").GetInt32());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BrokenPreferencesFallBackToDefaults()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "{\"Language\": \"EN\", \"CompactLauncher\": tr");
            // JSON cut off mid-value loads as all defaults, not a mix: even the Language "EN" read
            // before the break is lost.
            var loaded = X3Preferences.Load(path);
            Assert.Equal(("RU", false, "omega", "enhanced"), (loaded.Language, loaded.CompactLauncher, loaded.InterfaceStyle, loaded.GraphicsPackage));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PasswordSavedForOneLoginIsNotReadForAnother()
    {
        var path = Path.GetTempFileName();
        try
        {
            Assert.True(RememberedPassword.TrySave(path, "x3", "alice", "s3cret"));
            // The file must not hold the password in plain text, and Read gives "" when either the
            // login or the second argument differs.
            Assert.DoesNotContain("s3cret", File.ReadAllText(path));
            Assert.Equal(("s3cret", "", ""), (RememberedPassword.Read(path, "x3", "alice"), RememberedPassword.Read(path, "x3", "bob"), RememberedPassword.Read(path, "x2", "alice")));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SettingsClosedWithCancelChangeNothing()
    {
        WithCore(core =>
        {
            var preferences = new X3Preferences { RememberLogin = true };
            using (var dialog = new X3SettingsForm(core, preferences, false))
            {
                dialog.displayMode.SelectedIndex = 2;
                dialog.graphicsPackage.SelectedIndex = 1;
                dialog.rememberLogin.Checked = false;
                // Cancel must leave no change flags set, the caller's preferences untouched and
                // neither the preferences file nor the game ini written.
                dialog.DialogResult = DialogResult.Cancel;
                Assert.False(dialog.AppearanceChanged || dialog.RootChanged || dialog.RequestVerify);
            }
            Assert.Equal(("enhanced", true), (preferences.GraphicsPackage, preferences.RememberLogin));
            Assert.False(File.Exists(X3Preferences.FilePath) || File.Exists(core.SettingsPath));
        }, client: true);
    }

    [Fact]
    public void PressOnTheTitleStripLeavesTheWindowOpen()
    {
        WithCore(core =>
        {
            using var form = new X3LauncherForm(core);
            var press = typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            // OnMouseDown is protected, so reflection calls it with a left press at (200, 10) near
            // the top edge; the form must stay open.
            press.Invoke(form, [new MouseEventArgs(MouseButtons.Left, 1, 200, 10, 0)]);
            Assert.False(form.IsDisposed);
        });
    }

    [Fact]
    public void WindowThatOwnedAMessageBoxDisposesCleanly()
    {
        WithCore(core =>
        {
            var form = new X3LauncherForm(core);
            form.Show();
            new Form { Owner = form }.Show();
            // Disposing an owner while a form it owns is still shown must complete and leave the
            // owner disposed.
            form.Dispose();
            Assert.True(form.IsDisposed);
        });
    }
}
