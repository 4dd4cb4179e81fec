using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MiniLauncher.Helper;
using OmegaStubs;

namespace TalneVel.Tests;

public class LoginTests
{
    // A local-test install root whose client holds the game stand-in and its security manifest.
    private sealed class Install : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "omega-login-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Status = [];
        public readonly List<Process> Started = [];
        public readonly LauncherCore Core;

        public Install()
        {
            Directory.CreateDirectory(ClientDir);
            File.WriteAllText(Path.Combine(Root, ".omega-local-test"), "");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RF_Online.exe"), GamePath);
            SecurityManifestBuilder.Write(ClientDir, typeof(LauncherCore).Assembly.Location, "test");
            Core = new LauncherCore(Root);
            // Subscribed first, so Status holds every message in order and any handler a test adds
            // later runs after this one.
            Core.StatusChanged += Status.Add;
        }

        public string ClientDir => Path.Combine(Root, "RF_Onlinine_Client");
        public string GamePath => Path.Combine(ClientDir, "RF_Online.bin");
        public string LastStatus => Status.LastOrDefault() ?? "";
        // What the game stand-in recorded: pid=, cwd=, then arg= lines; null when no game started.
        public string[]? Game => File.Exists(Path.Combine(ClientDir, "RF_Online.started.txt")) ? File.ReadAllLines(Path.Combine(ClientDir, "RF_Online.started.txt")) : null;
        /// <summary>
        /// Game![0] is "pid=&lt;n&gt;", and Substring(4) drops the four characters of "pid=", so
        /// "pid=4242" gives 4242; GetProcessById throws ArgumentException once that process has
        /// gone.
        /// </summary>
        public Process GameProcess => Process.GetProcessById(int.Parse(Game![0].Substring(4)));

        public void Dispose()
        {
            try { if (Game != null) Started.Add(GameProcess); } catch (ArgumentException) { }
            foreach (var process in Started)
                try { process.Kill(); } catch (Exception) { }
            // Moves the working directory out of Root in case a run left it inside, so the tree
            // can be deleted; an IOException from files still held is swallowed.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    private static LoginServer Server(bool closed, params string[] accounts)
    {
        var server = new LoginServer(accounts, closed);
        server.Start();
        return server;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port; after Stop nothing listens there, so a
    /// connection attempt is refused.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void GoodAccountStartsTheGameWithTheRuntimeTokenAndRecordsItsExit()
    {
        using var install = new Install();
        using var server = Server(false, "tester1:secret1");
        var started = DateTimeOffset.UtcNow;
        Environment.SetEnvironmentVariable("RF_ONLINE_SECONDS", "5");
        try
        {
            Assert.True(install.Core.LoginAndLaunch("tester1", "secret1", "127.0.0.1", server.Port), install.LastStatus);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RF_ONLINE_SECONDS", null);
        }
        // Bytes 0–3 are read as the account serial and four key words follow at offsets i*4 for i
        // = 1..4, that is 4, 8, 12 and 16.
        var session = File.ReadAllBytes(Path.Combine(install.ClientDir, "System", "DefaultSet.tmp"));
        var token = OmegaPassSession.Derive(BitConverter.ToUInt32(session, 0), Enumerable.Range(1, 4).Select(i => BitConverter.ToUInt32(session, i * 4)).ToArray());
        Assert.Equal(("Игра запущена.", 55, "arg=" + token, false), (install.LastStatus, session.Length, install.Game![2], install.GameProcess.HasExited));
        // The journal is process-wide; At >= started skips ClientExit entries from earlier tests.
        Assert.True(SpinWait.SpinUntil(() => OmegaDiagnosticJournal.Snapshot().Any(e => e.Operation == DiagnosticOperation.ClientExit && e.At >= started), 15000));
    }

    [Fact]
    public void HeadlessRunExitsZeroWithTheGameRunning()
    {
        using var install = new Install();
        using var server = Server(false, "tester1:secret1");
        Assert.Equal(0, install.Core.RunHeadless(["tester1", "secret1", "127.0.0.1", server.Port.ToString()]));
        Assert.False(install.GameProcess.HasExited);
    }

    [Theory]
    [InlineData("other1:secret1", "secret1", false, "Неверный логин.")]
    [InlineData("tester1:secret1", "secret2", false, "Неверный пароль.")]
    [InlineData("tester1:secret1:banned", "secret1", false, "Вход в аккаунт заблокирован.")]
    [InlineData("tester1:secret1:ingame", "secret1", false, "Аккаунт уже в игре.")]
    [InlineData("tester1:secret1", "secret1", true, "Сервер входа временно недоступен.")]
    [InlineData("tester1:secret1:rejected=7", "secret1", false, "Сервер отклонил вход (код 7).")]
    [InlineData(null, "secret1", false, "The attestation server is unreachable.")]
    public void EachLoginOutcomeEndsWithItsOwnMessageAndNoGame(string? account, string password, bool closed, string message)
    {
        using var install = new Install();
        using var server = account == null ? null : Server(closed, account);
        // The login is always tester1: the first row's server knows only other1, the second
        // expects secret1 but gets secret2, and a null account starts no server, so the free port
        // gives the unreachable message.
        Assert.False(install.Core.LoginAndLaunch("tester1", password, "127.0.0.1", server?.Port ?? FreePort()));
        Assert.StartsWith("Ошибка запуска: " + message, install.LastStatus);
        Assert.Null(install.Game);
    }

    [Fact]
    public void RunningAutomationToolStopsTheStart()
    {
        using var install = new Install();
        var tool = Path.Combine(install.Root, "autoclicker");
        // /bin/sleep copied as autoclicker gives a running process with that file name for 30
        // seconds; Started makes Dispose kill it.
        File.Copy("/bin/sleep", tool);
        install.Started.Add(Process.Start(tool, "30"));
        Assert.False(install.Core.LoginAndLaunch("tester1", "secret1", "127.0.0.1", FreePort()));
        Assert.Contains("Generic clicker / macro filename", install.LastStatus);
    }

    [Fact]
    public void SixthGameWindowIsRefused()
    {
        using var install = new Install();
        for (var i = 0; i < 5; i++)
            install.Started.Add(ClientRunHelper.RunClient(install.GamePath, install.ClientDir, "window" + i)!);
        Thread.Sleep(500);
        Assert.False(install.Core.LoginAndLaunch("tester1", "secret1", "127.0.0.1", FreePort()));
        Assert.Equal("Достигнут лимит одновременных окон: 5.", install.LastStatus);
    }

    [Fact]
    public void AttestationRefusalStopsTheStart()
    {
        using var install = new Install();
        using var server = Server(false, "tester1:secret1:noattest");
        Assert.False(install.Core.LoginAndLaunch("tester1", "secret1", "127.0.0.1", server.Port));
        Assert.Equal("Ошибка запуска: The attestation server refused the client (noattest).", install.LastStatus);
        Assert.Null(install.Game);
    }

    [Fact]
    public void GameSettingsRoundTripThroughTheIniFiles()
    {
        using var install = new Install();
        var core = install.Core;
        // Saves a full settings set, then overwrites display mode, resolution and locale one at a
        // time; the load expects those three from the later calls and every other field from the
        // first save.
        core.SaveGameSettings(new GameSettings { Width = 1024, Height = 768, DisplayMode = "Windowed", Locale = "RU", Bits = 16, Gamma = 1.2, DynamicLight = 2, ShadowDetail = 1, MusicVol = 0.5, SoundVol = 0.4, AmbVol = 0.3, LoginAddress = "127.0.0.1:5000", ServerAddress = "127.0.0.1:5001" });
        core.SaveDisplayMode("Fullscreen");
        core.SaveResolution(800, 600);
        core.SaveLocale("EU");
        var s = core.LoadGameSettings();
        Assert.Equal(("Fullscreen", 800, 600, "EU", 16, 1.2, 2, 1), (s.DisplayMode, s.Width, s.Height, s.Locale, s.Bits, s.Gamma, s.DynamicLight, s.ShadowDetail));
        Assert.Equal((0.5, 0.4, 0.3, "127.0.0.1:5000", "127.0.0.1:5001"), (s.MusicVol, s.SoundVol, s.AmbVol, s.LoginAddress, s.ServerAddress));
        core.SaveGameLanguage("RU");
        Assert.Equal("RU", core.LoadGameSettings().Locale);
    }

    [Theory]
    [InlineData("abc", "secret1")]
    [InlineData("tester 1", "secret1")]
    [InlineData("tester1", "12345")]
    [InlineData("tester1", "secret1234567")]
    public void InvalidLoginOrPasswordIsRefusedBeforeAnyConnection(string login, string password)
    {
        using var install = new Install();
        // Each row breaks the 6–12 character rule: abc has 3, "tester 1" holds a space, 12345 has
        // 5 and secret1234567 has 13. The exact validation message, rather than an
        // unreachable-server one, shows no connection was tried.
        Assert.False(install.Core.LoginAndLaunch(login, password, "127.0.0.1", FreePort()));
        Assert.Equal("Логин и пароль должны быть 6-12 символов: латиница, цифры или _.", install.LastStatus);
    }

    [Fact]
    public void WindowLimitIsFiveClientsPerLogin()
    {
        // While 4 windows run one more may start; at 5 and at a negative count CanLaunch refuses.
        Assert.Equal((5, true, false, false), (X3WindowPolicy.LimitFor("tester1"), X3WindowPolicy.CanLaunch(4, "tester1"), X3WindowPolicy.CanLaunch(5, "tester1"), X3WindowPolicy.CanLaunch(-1, "tester1")));
    }

    [Fact]
    public void RuntimeTokenIsBoundToTheSerialAndTheWorldKey()
    {
        var token = OmegaPassSession.Derive(1001, [1, 2, 3, 4]);
        // 64 lowercase hex characters are 32 bytes; equal inputs give equal tokens, and changing
        // the serial or one key word changes it.
        Assert.Matches("^[0-9a-f]{64}$", token);
        Assert.Equal(token, OmegaPassSession.Derive(1001, [1, 2, 3, 4]));
        Assert.NotEqual(token, OmegaPassSession.Derive(1002, [1, 2, 3, 4]));
        Assert.NotEqual(token, OmegaPassSession.Derive(1001, [1, 2, 3, 5]));
    }

    [Fact]
    public void ClientChangedAfterAttestationBlocksTheStart()
    {
        using var install = new Install();
        using var server = Server(false, "tester1:secret1");
        install.Core.StatusChanged += status =>
        {
            // Fires while the login is being sent, after attestation; appending to RF_Online.bin
            // makes the game file differ from what was attested.
            if (status == "Отправляю логин.") File.AppendAllText(install.GamePath, "changed");
        };
        Assert.False(install.Core.LoginAndLaunch("tester1", "secret1", "127.0.0.1", server.Port));
        Assert.Equal("Ошибка запуска: Client integrity changed after attestation; launch was blocked.", install.LastStatus);
        Assert.Null(install.Game);
    }
}
