using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using OmegaStubs;

namespace TalneVel.Tests;

public class UpdateTests : IDisposable
{
    private static readonly string Launcher = typeof(LauncherCore).Assembly.Location;
    private readonly string temp = Path.Combine(Path.GetTempPath(), "x3-update-" + Guid.NewGuid().ToString("N"));
    private readonly List<DownloadServer> servers = [];

    public void Dispose()
    {
        servers.ForEach(server => server.Stop());
        Directory.SetCurrentDirectory(Path.GetTempPath()); // LauncherCore moves into its root
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    private string Dir(string name, params (string Path, string Text)[] files)
    {
        var dir = Path.Combine(temp, name);
        Directory.CreateDirectory(dir);
        foreach (var (path, text) in files)
        {
            // Creates the parent folders of nested paths such as "Data/a.dat".
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return dir;
    }

    private DownloadServer Serve(string served, string launcher)
    {
        var server = new DownloadServer(served, launcher).Start();
        servers.Add(server);
        return server;
    }

    private DownloadServer ServeClient(string launcher = null) =>
        Serve(Dir("served", ("RF_Online.bin", "game"), ("Data/a.dat", new string('a', 300_000)), ("Data/b c.txt", "b")), launcher ?? Launcher);

    private LauncherCore Core(DownloadServer server)
    {
        // This is set process-wide and never cleared, so later tests in this process see it too.
        Environment.SetEnvironmentVariable("OMEGA_LOCAL_TEST", "1");
        var root = Dir("root");
        File.WriteAllText(Path.Combine(root, "MiniLauncher.ini"), $"[Update]\nManifestUrl={server.ManifestUrl}\nLauncherManifestUrl={server.LauncherManifestUrl}\n");
        return new LauncherCore(root);
    }

    private static Task Update(string client, DownloadServer server, string ui = "omega", string graphics = "enhanced", bool appearanceOnly = false) =>
        new LauncherUpdater().UpdateAsync(client, server.ManifestUrl, null, default, ui, graphics, appearanceOnly);

    private static string[] FileRequests(DownloadServer server, int skip = 0) =>
        server.Requests.Skip(skip).Where(r => r.StartsWith("/launcher/files/")).ToArray();

    [Fact]
    public void FirstStartMarksAnEmptyFolderAndRefusesAForeignOne()
    {
        var core = new LauncherCore(Dir("start"));
        var root = Path.Combine(temp, "install");
        X3Install.SelectRoot(core, root);
        Assert.True(X3Install.IsOwnedRoot(root));
        Assert.Equal("203.0.113.10:22101", new MiniLauncher.Helper.IniDocument(Path.Combine(root, "MiniLauncher.ini")).Read("Server", "LogginAddress", ""));
        // A start from an unrelated folder still resolves to the root that SelectRoot chose.
        Assert.Equal(root, X3Install.ResolveStartupRoot(Dir("elsewhere")));
        var foreign = Dir("foreign", ("game.ini", "x"));
        // A folder that already holds files the launcher did not place is refused and left
        // unmarked.
        Assert.Throws<InvalidOperationException>(() => X3Install.SelectRoot(core, foreign));
        Assert.False(X3Install.IsOwnedRoot(foreign));
    }

    [Fact]
    public async Task UpdateDownloadsVerifiesAndThenKeepsTheClient()
    {
        var server = ServeClient();
        var core = Core(server);
        var seen = new ConcurrentQueue<UpdateProgress>();
        Task Run() => core.UpdateClientAsync(seen.Enqueue);
        Assert.True(await LauncherUpdateFlow.RunAsync(false,
            () => new LauncherSelfUpdater().CheckAndStartAsync(core.LauncherManifestUrl, Launcher, default),
            Run,
            () => Task.Run(() => Assert.True(OmegaSecurityManifestVerifier.Verify(core.ClientDir, Launcher).Passed))));
        Assert.Contains(seen, p => p is { Message: "Downloading", FileName: "Data/a.dat", FileSize: 300_000 });
        // A finished client update reports 0.97 of the whole progress, not 1.
        Assert.Equal(("Client updated", 0.97), (seen.Last().Message, seen.Last().Fraction));
        Assert.Equal(new string('a', 300_000), File.ReadAllText(Path.Combine(core.ClientDir, "Data/a.dat")));
        var served = server.Requests.Count;
        await Run();
        // A second run over an intact client downloads no file.
        Assert.Empty(FileRequests(server, served));
        File.Delete(Path.Combine(core.ClientDir, "RF_Online.bin"));
        File.WriteAllText(Path.Combine(core.ClientDir, "Data/b c.txt"), "changed");
        served = server.Requests.Count;
        await Run();
        // Only the deleted file and the changed file are fetched again, in this order.
        Assert.Equal(["/launcher/files/Data/b c.txt", "/launcher/files/RF_Online.bin"], FileRequests(server, served));
        Assert.True(OmegaSecurityManifestVerifier.Verify(core.ClientDir, Launcher).Passed);
    }

    [Fact]
    public async Task ServedFileNotMatchingItsHashStopsTheUpdate()
    {
        var server = ServeClient();
        // The file is overwritten after the server started, so the manifest still holds the hash
        // of the 'a' content.
        File.WriteAllText(Path.Combine(temp, "served", "Data/a.dat"), new string('z', 300_000));
        var core = Core(server);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => core.UpdateClientAsync(_ => { }));
        Assert.Equal("Downloaded file hash mismatch: Data/a.dat", error.Message);
        // Neither the mismatching file, its partial download nor any other Data file is left in
        // the client.
        Assert.Empty(Directory.GetFiles(Path.Combine(core.ClientDir, "Data")));
    }

    [Fact]
    public async Task AppearanceChoiceInstallsItsVariantAndSwitchesBack()
    {
        var server = Serve(Dir("served", ("RF_Online.bin", "game"),
            ("SpriteImage/ru-ru/main.spr", "omega"), ("variants/standard/SpriteImage/ru-ru/main.spr", "standard"),
            ("Map/sky.dds", "enhanced"), ("variants/classic/Map/sky.dds", "classic")), Launcher);
        var client = Path.Combine(temp, "client");
        (string, string) Installed() => (File.ReadAllText(Path.Combine(client, "SpriteImage/ru-ru/main.spr")), File.ReadAllText(Path.Combine(client, "Map/sky.dds")));
        // Files under variants/<name>/ replace the base files when that appearance is chosen.
        await Update(client, server, "standard", "classic");
        Assert.Equal(("standard", "classic"), Installed());
        Assert.True(OmegaSecurityManifestVerifier.Verify(client, Launcher).Passed);
        // The defaults "omega" and "enhanced" put the base files back, even on an appearance-only
        // run.
        await Update(client, server, appearanceOnly: true);
        Assert.Equal(("omega", "enhanced"), Installed());
    }

    [Fact]
    public async Task AppearanceSwitchIsRefusedWhileTheGameRuns()
    {
        var server = Serve(Dir("served", ("SpriteImage/ru-ru/main.spr", "omega"), ("variants/standard/SpriteImage/ru-ru/main.spr", "standard")), Launcher);
        var client = Path.Combine(temp, "client");
        await Update(client, server);
        // A running process named RF_Online.bin in the client folder is what counts as the game
        // running.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RF_Online.exe"), Path.Combine(client, "RF_Online.bin"));
        using var game = Process.Start(new ProcessStartInfo(Path.Combine(client, "RF_Online.bin")) { WorkingDirectory = client, UseShellExecute = false })!;
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Update(client, server, "standard", appearanceOnly: true));
            Assert.Equal(X3Text.Get("closeGame", "RU"), error.Message);
            // The refused switch leaves the installed file untouched.
            Assert.Equal("omega", File.ReadAllText(Path.Combine(client, "SpriteImage/ru-ru/main.spr")));
        }
        finally { game.Kill(); }
    }

    [Fact]
    public async Task SelfUpdateStartsAnotherBuildWithItsTarget()
    {
        var other = Path.Combine(Dir("release"), "other.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RF_Online.exe"), other);
        var server = ServeClient(other);
        var core = new LauncherCore(Dir("start"));
        X3Install.SelectRoot(core, Path.Combine(temp, "install"));
        // A value of 0 makes the started copy exit at once. The variable is cleared in finally
        // because it is process-wide.
        Environment.SetEnvironmentVariable("RF_ONLINE_SECONDS", "0");
        try
        {
            Assert.True(await new LauncherSelfUpdater().CheckAndStartAsync(server.LauncherManifestUrl, Launcher, default, null, core.LauncherDir, core.ClientDir));
        }
        finally { Environment.SetEnvironmentVariable("RF_ONLINE_SECONDS", null); }
        // The copy runs from the self-update folder under LocalApplicationData and records its
        // start there.
        var started = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RF Omega Protocol", "Updates", "X3", "RF_Online.started.txt");
        var watch = Stopwatch.StartNew();
        while (!File.Exists(started) && watch.Elapsed < TimeSpan.FromSeconds(20))
            await Task.Delay(100);
        // Skip(2) drops the pid and cwd lines. The copy is started with the apply flag, the
        // launcher path to replace and this process's id.
        Assert.Equal(["arg=--apply-self-update", "arg=" + Path.Combine(core.LauncherDir, "RF Omega Protocol Launcher.exe"), "arg=" + Process.GetCurrentProcess().Id], File.ReadAllLines(started).Skip(2));
    }

    [Fact]
    public async Task SecurityCheckNamesWhatDoesNotMatchTheClient()
    {
        var server = ServeClient();
        var client = Path.Combine(temp, "client");
        await Update(client, server);
        File.WriteAllText(Path.Combine(client, "Data/b c.txt"), "c");
        Assert.Equal([new OmegaSecurityViolation("Data/b c.txt", "changed")], OmegaSecurityManifestVerifier.Verify(client, Launcher).Violations);
        // Verifying against another assembly reports the launcher's entry as changed, because the
        // manifest also records the launcher file.
        Assert.Equal("RF Omega Protocol Launcher.exe", Assert.Single(OmegaSecurityManifestVerifier.Verify(client, typeof(DownloadServer).Assembly.Location).Violations, v => v.Reason == "changed" && v.Path != "Data/b c.txt").Path);
        File.Delete(Path.Combine(client, ".omega-security-manifest.json"));
        var missing = OmegaSecurityManifestVerifier.Verify(client, Launcher);
        Assert.False(missing.Passed);
        // Without the manifest, only the manifest itself is reported, not every client file.
        Assert.Equal([new OmegaSecurityViolation(".omega-security-manifest.json", "missing")], missing.Violations);
    }

    [Fact]
    public async Task RegistrationAnswersBadInputAndAnUnreachableSite()
    {
        var core = new LauncherCore(Dir("start"));
        Assert.Equal("invalid_login", (await core.RegisterAccountAsync("ab", "secret1")).ErrorCode);
        Assert.Equal("invalid_password", (await core.RegisterAccountAsync("player1", "x")).ErrorCode);
        // The input here is valid, so the refusal comes from the unreachable registration site.
        Assert.Equal("registration_unavailable", (await core.RegisterAccountAsync("player1", "secret1")).ErrorCode);
    }

    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static string Status(string json, bool publicStatus = false, int ageSeconds = 0)
    {
        // Single quotes become double quotes, and NOW becomes a time 10 s before Now, which counts
        // as a fresh report.
        using var document = JsonDocument.Parse(json.Replace('\'', '"').Replace("NOW", Now.AddSeconds(-10).ToString("o")));
        var result = publicStatus
            ? LauncherServerStatus.ParsePublic(document.RootElement, Now, TimeSpan.FromSeconds(ageSeconds))
            : LauncherServerStatus.Parse(document.RootElement, Now, TimeSpan.FromSeconds(ageSeconds));
        // An empty player count leaves two spaces, as in "offline  offline".
        return result.State + " " + result.PlayersOnline + " " + result.Reason;
    }

    [Fact]
    public void StatusJsonBecomesOnlineOfflineScheduledOrUnavailable()
    {
        Assert.Equal("online 12 fresh", Status("{'online':true,'playersOnline':12,'reportedAt':'NOW'}", true));
        Assert.Equal("offline  offline", Status("{'online':false,'playersOnline':0,'reportedAt':'NOW'}", true));
        Assert.Equal("scheduled  scheduled", Status("{'servers':[{'id':'x3','state':'scheduled'}]}"));
        Assert.Equal("unavailable  unavailable", Status("{'servers':[{'id':'x3','state':'maintenance'}]}"));
    }

    [Fact]
    public void StaleOrMalformedStatusIsUnavailable()
    {
        Assert.Equal("unavailable  stale_report", Status("{'online':true,'playersOnline':1,'reportedAt':'2020-01-01T00:00:00Z'}", true));
        // A fresh report read from a cache 120 s old is refused as stale.
        Assert.Equal("unavailable  stale_cache", Status("{'online':true,'playersOnline':1,'reportedAt':'NOW'}", true, 120));
        Assert.Equal("unavailable  invalid_public_status", Status("[]", true));
        // Two servers with the same id "x3" are refused as a wrong realm count.
        Assert.Equal("unavailable  invalid_realm_count", Status("{'servers':[{'id':'x3','state':'online'},{'id':'x3','state':'online'}]}"));
    }

    [Fact]
    public async Task UnsafeManifestPathsAreRefusedBeforeAnyDownload()
    {
        var server = ServeClient();
        var manifest = server.ManifestJson;
        // The paths are a parent step, an absolute path, a nested escape, a drive path and an
        // empty segment. Each must be refused on its own.
        foreach (var path in new[] { "../a.dat", "/tmp/a.dat", "Data/../../a.dat", "C:/a.dat", "Data//a.dat" })
        {
            server.ManifestJson = manifest.Replace("\"Path\":\"Data/a.dat\"", "\"Path\":\"" + path + "\"");
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Update(Path.Combine(temp, "client"), server));
            Assert.Equal("Update manifest contains an invalid path: " + path, error.Message);
        }
        // No file was requested for any of these manifests.
        Assert.Empty(FileRequests(server));
    }

    [Fact]
    public async Task FilesFromAnotherOriginOrWithUserInfoAreRefused()
    {
        var server = ServeClient();
        var other = Serve(Dir("other", ("x", "x")), Launcher);
        var manifest = server.ManifestJson;
        // This origin differs from the manifest's only by port.
        server.ManifestJson = manifest.Replace("\"Url\":\"files/Data/a.dat\"", $"\"Url\":\"http://127.0.0.1:{other.Port}/launcher/files/Data/a.dat\"");
        Assert.Equal("Update files must use the same origin as the manifest.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Update(Path.Combine(temp, "client"), server))).Message);
        // User info in the file URL is refused even on the manifest's own origin.
        server.ManifestJson = manifest.Replace("\"Url\":\"files/Data/a.dat\"", $"\"Url\":\"http://user:pw@127.0.0.1:{server.Port}/launcher/files/Data/a.dat\"");
        Assert.StartsWith("Update file URL is not allowed",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Update(Path.Combine(temp, "client"), server))).Message);
        Assert.Empty(FileRequests(server).Concat(FileRequests(other)));
    }

    [Fact]
    public async Task InterruptedDownloadResumesFromWhatItHas()
    {
        var server = ServeClient();
        // A 120,000-byte partial file is resumed from its length rather than downloaded again from
        // the start.
        var client = Dir("client", ("Data/a.dat.download", new string('a', 120_000)));
        await Update(client, server);
        Assert.Contains("/launcher/files/Data/a.dat bytes=120000-", server.Requests);
        Assert.Equal(new string('a', 300_000), File.ReadAllText(Path.Combine(client, "Data/a.dat")));
        // The partial file is removed once the full file is in place.
        Assert.False(File.Exists(Path.Combine(client, "Data/a.dat.download")));
    }

    [Fact]
    public void IniClientPathWithBackslashesFindsTheClient()
    {
        // A Windows-style path with backslashes must still resolve to the Game folder on this
        // system.
        var root = Dir("root", ("MiniLauncher.ini", "[ClientSetting]\nClientBinaryPath=.\\Game\\RF_Online.bin\n"), ("Game/RF_Online.bin", "game"));
        Environment.SetEnvironmentVariable("OMEGA_LOCAL_TEST", "1");
        Assert.Equal(Path.Combine(root, "Game"), new LauncherCore(root).ClientDir);
    }

    [Fact]
    public void OnlyAPlainlyX3ClientIsAdopted()
    {
        var x3 = Dir("x3", ("MiniLauncher.ini", "[Server]\nLogginAddress=203.0.113.10:22101\n[Update]\nManifestUrl=https://downloads.game-portal.example/x3/launcher/direct/manifest.json\n"));
        var other = Dir("other", ("MiniLauncher.ini", "[Server]\nLogginAddress=198.51.100.7:22101\n"), ("RF_Onlinine_Client/RF_Online.bin", "game"));
        // The root with the X3 login address and manifest URL is adopted. The root with another
        // login address is not, even though it holds a client.
        X3Install.AdoptLegacyRoot(x3);
        X3Install.AdoptLegacyRoot(other);
        Assert.Equal((true, false), (X3Install.IsOwnedRoot(x3), X3Install.IsOwnedRoot(other)));
    }
}
