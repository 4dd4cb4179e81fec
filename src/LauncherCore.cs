/*
 * Resolves where the game client lives under an install root, keeps the launcher INI and the
 * client INI in step, and runs the login-then-launch sequence. The constructor normalizes the root
 * and picks the client directory. It checks the install marker and, outside local test, rewrites
 * production endpoints before loading config. LoginAndLaunch checks the window limit, client files
 * and credentials, and attests client integrity. It then runs a network client on a background
 * thread whose events, through OnClientEvent, move a shared LoginAttemptState through connected,
 * crypto and session stages, each with a timeout. Settings methods write both INI files and reload
 * config after each save, and every status message is logged before StatusChanged fires.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using MiniLauncher.Helper;
using MiniLauncher.Network;
using MiniLauncher.Network.Packets;

namespace TalneVel;

public sealed class LauncherCore
{
    private const string DefaultManifestUrl = "http://127.0.0.1:8081/launcher/manifest.json";

    /// <summary>
    /// Install root; MiniLauncher.ini and the local-test marker are read from here, and
    /// UseInstallRoot can replace it at runtime.
    /// </summary>
    private string launcherDir;
    /// <summary>
    /// Directory holding the client binary, derived from launcherDir; the settings file, log file
    /// and background image paths all hang off it.
    /// </summary>
    private string clientDir;

    /// <summary>
    /// Raised by SetStatus after the text is logged; OnClientEvent also raises it from the network
    /// client's thread, so UI subscribers may need to marshal.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// clientDir must be resolved before the quarantine step, which looks inside it. The working
    /// directory is set to the root because the client paths written to MiniLauncher.ini are
    /// relative to it.
    /// </summary>
    public LauncherCore(string baseDir)
    {
        launcherDir = LegacyClientDirectory.Normalize(baseDir);
        clientDir = ResolveClientDir(launcherDir);
        if (!IsLocalTest) X3Install.AdoptLegacyRoot(launcherDir);
        if (File.Exists(Path.Combine(launcherDir, ".omega-server-x3"))) QuarantineLegacyRuntimeDependencies();
        Directory.SetCurrentDirectory(launcherDir);

        // A client counts as installed if the root is usable or the binary sits directly in the
        // root; this checks launcherDir, not clientDir.
        bool hasInstalledClient = LauncherInstallState.IsUsableRoot(launcherDir)
            || File.Exists(Path.Combine(launcherDir, "RF_Online.bin"));
        // Outside local test an installed but unmarked folder throws here, so the object is never
        // built and the caller must handle the exception.
        if (hasInstalledClient && !File.Exists(Path.Combine(launcherDir, ".omega-server-x3")) && !IsLocalTest)
            throw new InvalidOperationException("This installation is not marked as an X3 client. Choose a separate empty folder.");
        if (hasInstalledClient && !IsLocalTest)
        {
            // Endpoints are rewritten on every start before LoadConfig, so hand edits to those
            // keys do not survive a restart.
            EnforceProductionEndpoints();
            LauncherInstallState.SaveInstallRoot(launcherDir);
        }
        LoadConfig();
    }

    public string ClientDir => clientDir;
    public string LauncherDir => launcherDir;
    public bool HasClientFiles => File.Exists(Path.Combine(clientDir, "RF_Online.bin"));
    /// <summary>
    /// Re-evaluated on each access from the environment variable or a marker file in launcherDir,
    /// so switching the root with UseInstallRoot can change it.
    /// </summary>
    private bool IsLocalTest =>
        Environment.GetEnvironmentVariable("OMEGA_LOCAL_TEST") == "1"
        || File.Exists(Path.Combine(launcherDir, ".omega-local-test"));
    /// <summary>
    /// Only local test honours the INI value, with a loopback fallback; otherwise the fixed
    /// production URL is used and the INI is ignored.
    /// </summary>
    public string UpdateManifestUrl => IsLocalTest
        ? ReadMiniLauncherValue("Update", "ManifestUrl", "http://127.0.0.1:8080/launcher/manifest.json")
        : "https://downloads.game-portal.example/x3/launcher/direct/manifest.json";
    public string LauncherManifestUrl => IsLocalTest
        ? ReadMiniLauncherValue("Update", "LauncherManifestUrl", "http://127.0.0.1:8081/launcher/launcher.json")
        : "https://downloads.game-portal.example/x3/launcher/direct/launcher.json";
    /// <summary>
    /// An explicit INI value wins; otherwise BuildDefaultOwnerClientApiBaseUrl supplies one.
    /// </summary>
    public string OwnerClientApiBaseUrl => ReadMiniLauncherValue("OwnerAdmin", "ApiBaseUrl", BuildDefaultOwnerClientApiBaseUrl());
    private const string ProductionWebsiteBaseUrl = "https://game-portal.example/x3/";
    public string RegistrationApiBaseUrl => ProductionWebsiteBaseUrl;
    public string WebsiteUrl => ProductionWebsiteBaseUrl;
    public string RegistrationUrl => $"{WebsiteUrl}register";
    public string BackgroundPath => Path.Combine(clientDir, "LauncherAssets", "launcher_background.png");
    public string SettingsPath => Path.Combine(clientDir, "R3Engine.ini");
    public string MiniLauncherIniPath => Path.Combine(launcherDir, "MiniLauncher.ini");
    /// <summary>
    /// Only the single-argument CanLaunchAdditionalClient overload uses this cap.
    /// </summary>
    public int MaxConcurrentClients => 5;

    /// <summary>
    /// Positional arguments are login, password, host and port. Missing ones become empty strings,
    /// a loopback host and port 22101; an unparseable port also falls back to 22101. Returns 0 on
    /// success and 1 on failure.
    /// </summary>
    public int RunHeadless(string[] args)
    {
        var login = args.Length > 0 ? args[0] : "";
        var password = args.Length > 1 ? args[1] : "";
        var host = args.Length > 2 ? args[2] : "127.0.0.1";
        var port = args.Length > 3 && int.TryParse(args[3], out var parsedPort) ? parsedPort : 22101;
        return LoginAndLaunch(login, password, host, port, 0, headless: true) ? 0 : 1;
    }

    public bool LoginAndLaunch(string login, string password, string host, int port, int worldIndex = 0, bool headless = false)
    {
        // This check runs before the try block, so outside local test a wrong host or port throws
        // to the caller instead of returning false.
        if (!IsLocalTest && (host != "203.0.113.10" || port != 22101))
            throw new InvalidOperationException("X3 login endpoint mismatch.");
        // The attempt object is shared between the waits below and the network event handlers, and
        // it is disposed when this method returns.
        using var attempt = new LoginAttemptState<Default_Set>();
        // Tracks the current stage so the catch block can record the failure against it; it
        // switches to integrity checking and client start at the points below.
        var operation = DiagnosticOperation.Login;
        try
        {
            // The limit is checked against clients already running before any network or file
            // work.
            var activeClients = CountRunningGameClients();
            if (!CanLaunchAdditionalClient(activeClients, login))
            {
                OmegaDiagnosticJournal.Record(DiagnosticOperation.LoginLimit);
                SetStatus(string.Format("Достигнут лимит одновременных окон: {0}.", X3WindowPolicy.LimitFor(login)));
                return false;
            }

            if (!HasClientFiles)
            {
                OmegaDiagnosticJournal.Record(DiagnosticOperation.ClientMissing);
                SetStatus("Клиент игры не установлен или не обновлен.");
                return false;
            }

            if (!ValidateLogin(login) || !ValidatePassword(password))
            {
                OmegaDiagnosticJournal.Record(DiagnosticOperation.LoginValidation);
                SetStatus("Логин и пароль должны быть 6-12 символов: латиница, цифры или _.");
                return false;
            }

            OmegaProcessGuard.EnsureAllowed();
            KillDuplicateClientDialogs();
            LoadConfig();
            SetStatus("Проверяю целостность клиента и серверную аттестацию.");
            operation = DiagnosticOperation.ClientIntegrity;
            // Attestation is given the port after the login port.
            var verification = OmegaLaunchGuard.VerifyAndAttest(clientDir, login, host, port + 1);
            LogDiagnostic($"SECURITY_ATTESTED manifest={verification.ManifestVersion} root={verification.ClientRootSha256} signals={verification.Signals.Count}");
            operation = DiagnosticOperation.Login;

            var settings = LoadGameSettings();
            var client = new NetworkClient(host, port);
            // Handlers are attached before the connection thread starts so that no early event is
            // missed.
            client.OnConnected += (_, _) => attempt.MarkConnected();
            client.OnError += (_, _) => attempt.Fail("Соединение с сервером входа прервано. Повтори попытку.");
            client.ClientEvents += (_, e) => OnClientEvent(e, client, attempt, worldIndex);

            var connectionThread = new Thread(client.StartClient) { IsBackground = true };
            connectionThread.Start();
            // Waits run in sequence: up to 10 s to connect, 30 s for the crypto key and 30 s for
            // the session, so about 70 s at most.
            if (!attempt.WaitConnected(TimeSpan.FromSeconds(10)))
            {
                OmegaDiagnosticJournal.Record(DiagnosticOperation.LoginConnect);
                SetStatus("Сервер входа не отвечает. Повтори попытку позже.");
                return false;
            }
            if (!attempt.WaitCrypto(TimeSpan.FromSeconds(30)))
            {
                OmegaDiagnosticJournal.Record(DiagnosticOperation.LoginCrypto);
                SetStatus("Сервер входа не завершил подключение. Повтори попытку позже.");
                return false;
            }

            SetStatus("Отправляю логин.");
            // The login is sent only after the crypto key event has marked the attempt.
            client.DoLogin(login, password);
            if (!attempt.WaitSession(TimeSpan.FromSeconds(30)))
            {
                OmegaDiagnosticJournal.Record(DiagnosticOperation.LoginSession);
                SetStatus("Сервер не выдал игровую сессию за отведённое время. Повтори попытку позже.");
                return false;
            }
            // If a launch marker written within the last two minutes exists, the game is treated
            // as already started and no client process is spawned here.
            if (TryConsumeBridgeLaunchMarker())
            {
                SetStatus("Игра запущена.");
                return true;
            }

            // The runtime token comes from the session's account serial and world key, and it is
            // passed to the client at start.
            var runtimeLoginToken = OmegaPassSession.Derive(
                attempt.Session.account_serial,
                attempt.Session.world_master_key);
            var defaultSetPath = Path.Combine(clientDir, "System", "DefaultSet.tmp");
            // An existing DefaultSet.tmp that is exactly 55 bytes and at most 45 s old is kept;
            // otherwise the session is written over it.
            if (!IsFreshBridgeDefaultSet(defaultSetPath))
                ClientRunHelper.WriteTmp(defaultSetPath, attempt.Session);
            var launcherExe = Environment.ProcessPath ?? Application.ExecutablePath;
            operation = DiagnosticOperation.ClientIntegrity;
            // The module lease is held across re-verification and start; its Transfer() result is
            // handed to the runtime monitor.
            using var moduleLease = OmegaModuleLease.Acquire(clientDir, verification);
            // The manifest is verified a second time, and its version and client root hash must
            // match the earlier attestation. A mismatch throws, and the catch reports it as the
            // status.
            var manifest = OmegaSecurityManifestVerifier.Verify(clientDir, launcherExe);
            if (!manifest.Passed || manifest.ManifestVersion != verification.ManifestVersion ||
                !manifest.ClientRootSha256.Equals(verification.ClientRootSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Client integrity changed after attestation; launch was blocked.");
            var clientPath = Path.Combine(clientDir, "RF_Online.bin");
            operation = DiagnosticOperation.ClientStart;
            OmegaProcessGuard.EnsureAllowed();
            var process = ClientRunHelper.RunClient(clientPath, clientDir, runtimeLoginToken);
            // Cleanup is scheduled right after the start call, before the null check, so the temp
            // file is deleted about 60 s later either way.
            ScheduleDefaultSetCleanup(defaultSetPath);

            if (process == null)
                throw new FileNotFoundException("RF Online client was not started.", clientPath);

            OmegaDiagnosticJournal.ObserveExit(process);
            // WaitForExit returning true means the process ended within 3 s, which is treated as a
            // startup crash and reported with its exit code.
            if (process.WaitForExit(3000))
                throw new InvalidOperationException($"RF_Online.bin exited during startup (code {process.ExitCode}). Check TalneVel.log and client crash logs.");

            LogDiagnostic($"CLIENT_STARTED pid={process.Id} path={process.StartInfo.FileName}");
            OmegaRuntimeMonitor.Start(process, clientDir, manifest.ManifestVersion, moduleLease.Transfer());

            // Borderless uses the settings read before login, not any change made during the
            // attempt.
            if (process != null && settings.DisplayMode.Equals("Borderless", StringComparison.OrdinalIgnoreCase))
            {
                ClientRunHelper.ApplyBorderless(process);
            }

            SetStatus("Игра запущена.");
            return true;
        }
        catch (Exception ex)
        {
            // Every failure inside the try ends here: it is journalled under the current operation
            // and shown as a status. Headless runs also print the full exception to stderr.
            OmegaDiagnosticJournal.Record(operation, ex);
            SetStatus("Ошибка запуска: " + ex.Message);
            if (headless) Console.Error.WriteLine(ex);
            return false;
        }
    }

    /// <summary>
    /// Allows 0 to 4 running clients when the cap is 5: 4 gives true, 5 gives false, and a negative
    /// count gives false.
    /// </summary>
    public bool CanLaunchAdditionalClient(int activeClients)
    {
        return activeClients >= 0 && activeClients < MaxConcurrentClients;
    }

    public bool CanLaunchAdditionalClient(int activeClients, string login)
    {
        return X3WindowPolicy.CanLaunch(activeClients, login);
    }

    /// <summary>
    /// A process counts if its image path equals the expected binary path, or if its image lies
    /// under the client root and has the same SHA-256. Processes that throw, such as ones whose
    /// image cannot be read, are skipped, and each process object is disposed.
    /// </summary>
    private int CountRunningGameClients()
    {
        var count = 0;
        var expectedPath = LegacyClientDirectory.Normalize(Path.Combine(clientDir, "RF_Online.bin"));
        var expectedHash = SafeExecutableHash(expectedPath);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var fileName = process.ImagePath();
                var samePath = fileName.Length > 0 &&
                    LegacyClientDirectory.Normalize(fileName).Equals(expectedPath, StringComparison.OrdinalIgnoreCase);
                // 64 is the length of a SHA-256 hex string; when the expected hash could not be
                // computed it is empty, and hash matching is switched off.
                var sameImage = fileName.Length > 0 && IsUnderClientRoot(fileName) &&
                    expectedHash.Length == 64 && SafeExecutableHash(fileName).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
                if (samePath || sameImage)
                    count++;
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return count;
    }

    private bool IsUnderClientRoot(string path)
    {
        // A trailing separator is added so that a root like C:\Game does not match C:\GameX\file.
        var root = LegacyClientDirectory.Normalize(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return LegacyClientDirectory.Normalize(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file, or an empty string on any error. The share
    /// flags let the file be read while other handles hold it open.
    /// </summary>
    private static string SafeExecutableHash(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Fire-and-forget: a pool thread sleeps 60 s and then deletes the file, and any deletion error
    /// is dropped.
    /// </summary>
    private void ScheduleDefaultSetCleanup(string defaultSetPath)
    {
        _ = Task.Run(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(60));
            try
            {
                if (File.Exists(defaultSetPath))
                    File.Delete(defaultSetPath);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Fresh means the file exists, is exactly 55 bytes and was written within 45 s by UTC clock;
    /// any I/O error counts as not fresh.
    /// </summary>
    private static bool IsFreshBridgeDefaultSet(string defaultSetPath)
    {
        try
        {
            if (!File.Exists(defaultSetPath)) return false;
            var info = new FileInfo(defaultSetPath);
            return info.Length == 55 && DateTime.UtcNow - info.LastWriteTimeUtc <= TimeSpan.FromSeconds(45);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The marker is deleted even when it is stale, so each marker is consumed once. It counts only
    /// if written within two minutes, and a failed delete returns false.
    /// </summary>
    private bool TryConsumeBridgeLaunchMarker()
    {
        var markerPath = Path.Combine(clientDir, "System", "OmegaBridgeLaunched.flag");
        try
        {
            if (!File.Exists(markerPath)) return false;
            var writtenUtc = File.GetLastWriteTimeUtc(markerPath);
            File.Delete(markerPath);
            return DateTime.UtcNow - writtenUtc <= TimeSpan.FromMinutes(2);
        }
        catch
        {
            return false;
        }
    }



    /// <summary>
    /// Bad input is rejected locally with an error code and no request. Otherwise the login and
    /// password are posted as JSON, and success needs both a 2xx status and ok=true; failing that,
    /// the server's error string is returned, or "registration_failed" when it is blank.
    /// </summary>
    public async Task<RegistrationResult> RegisterAccountAsync(string login, string password, CancellationToken cancellationToken = default)
    {
        if (!ValidatePublicRegistrationLogin(login))
            return new RegistrationResult(false, "invalid_login");
        if (!ValidatePassword(password))
            return new RegistrationResult(false, "invalid_password");

        try
        {
            // Trimming and adding one slash makes the relative path append to the base; without
            // the slash, a base ending in "/x3" would have its last segment replaced.
            var url = new Uri(new Uri(RegistrationApiBaseUrl.TrimEnd('/') + "/"), "api/launcher/register");
            var request = new
            {
                login,
                password
            };
            var json = JsonSerializer.Serialize(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await RegistrationHttpClient.PostAsync(url, content, cancellationToken);
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body that is not JSON throws here and is reported as registration_unavailable by
            // the general catch.
            var parsed = JsonSerializer.Deserialize<RegistrationApiResponse>(raw);
            if (response.IsSuccessStatusCode && parsed?.ok == true)
                return new RegistrationResult(true, "ok");

            return new RegistrationResult(false, string.IsNullOrWhiteSpace(parsed?.error) ? "registration_failed" : parsed.error);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new RegistrationResult(false, "registration_timeout");
        }
        catch (Exception)
        {
            return new RegistrationResult(false, "registration_unavailable");
        }
    }
    /// <summary>
    /// Switches to a new root, creating it and its client directory, then rewrites MiniLauncher.ini
    /// with production endpoints and client paths relative to the new root. It saves the root and
    /// reloads config.
    /// </summary>
    public void UseInstallRoot(string installRoot)
    {
        launcherDir = LegacyClientDirectory.Normalize(installRoot);
        Directory.CreateDirectory(launcherDir);
        clientDir = ResolveClientDir(launcherDir);
        Directory.CreateDirectory(clientDir);
        Directory.SetCurrentDirectory(launcherDir);

        var ini = new IniDocument(MiniLauncherIniPath);
        ini.Write("Server", "LogginAddress", "203.0.113.10:22101");
        ini.Write("Server", "ServerAddress", "203.0.113.10:37780");
        ini.Write("Server", "OverrideServerAddress", "true");
        ini.Write("Server", "OverrideServerSelection", "true");
        ini.Write("Server", "ServerIndexSelect", "0");
        ini.Write("NationalSetting", "OverrideNationalCode", "true");
        // The existing nation code is read back and kept, with ru_ru only when none is set.
        ini.Write("NationalSetting", "NationCode", ini.Read("NationalSetting", "NationCode", "ru_ru"));
        ini.Write("Update", "ManifestUrl", "https://downloads.game-portal.example/x3/launcher/direct/manifest.json");
        ini.Write("Update", "LauncherManifestUrl", "https://downloads.game-portal.example/x3/launcher/direct/launcher.json");
        ini.Write("Registration", "ApiBaseUrl", ProductionWebsiteBaseUrl);
        ini.Write("Website", "PublicUrl", ProductionWebsiteBaseUrl);
        ini.Write("Website", "BaseUrl", ProductionWebsiteBaseUrl);
        ini.Write("ClientSetting", "MaxConcurrentClients", "5");
        // The client path keys are written so that ResolveClientDir finds this same directory on
        // the next start.
        var clientPrefix = GetClientConfigPrefix();
        ini.Write("ClientSetting", "DefaultSetTmpPath", Path.Combine(clientPrefix, "System", "DefaultSet.tmp"));
        ini.Write("ClientSetting", "ClientBinaryPath", Path.Combine(clientPrefix, "RF_Online.bin"));
        ini.Write("ClientSetting", "ClientWorkingDirectory", EnsureTrailingSlash(clientPrefix));
        ini.Save();
        LauncherInstallState.SaveInstallRoot(launcherDir);
        LoadConfig();
    }

    /// <summary>
    /// Rewrites only the server, update, website and limit keys; the nation and client path keys
    /// stay as they were.
    /// </summary>
    private void EnforceProductionEndpoints()
    {
        var ini = new IniDocument(MiniLauncherIniPath);
        ini.Write("Server", "LogginAddress", "203.0.113.10:22101");
        ini.Write("Server", "ServerAddress", "203.0.113.10:37780");
        ini.Write("Server", "OverrideServerAddress", "true");
        ini.Write("Server", "OverrideServerSelection", "true");
        ini.Write("Server", "ServerIndexSelect", "0");
        ini.Write("Update", "ManifestUrl", "https://downloads.game-portal.example/x3/launcher/direct/manifest.json");
        ini.Write("Update", "LauncherManifestUrl", "https://downloads.game-portal.example/x3/launcher/direct/launcher.json");
        ini.Write("Registration", "ApiBaseUrl", ProductionWebsiteBaseUrl);
        ini.Write("Website", "PublicUrl", ProductionWebsiteBaseUrl);
        ini.Write("Website", "BaseUrl", ProductionWebsiteBaseUrl);
        ini.Write("ClientSetting", "MaxConcurrentClients", "5");
        ini.Save();
    }

    /// <summary>
    /// Moves the legacy DLL into a subfolder with a .disabled suffix, replacing any earlier
    /// quarantined copy; a failure is only logged.
    /// </summary>
    private void QuarantineLegacyRuntimeDependencies()
    {
        var dll = Path.Combine(clientDir, "sirin-launcher.dll");
        if (!File.Exists(dll)) return;
        try
        {
            var quarantine = Path.Combine(clientDir, "_disabled_nonomega_dependencies");
            Directory.CreateDirectory(quarantine);
            File.Move(dll, Path.Combine(quarantine, "sirin-launcher.dll.disabled"), true);
            LogDiagnostic("Legacy sirin-launcher.dll quarantined; Omega session handoff is active.");
        }
        catch (Exception ex)
        {
            LogDiagnostic("Legacy dependency quarantine failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Makes up to three attempts. Transient failures on attempts 1 and 2 are retried after 2 s and
    /// then 4 s, while any other failure, or one on attempt 3, propagates at once. Preferences are
    /// reloaded on each attempt.
    /// </summary>
    public async Task UpdateClientAsync(
        Action<UpdateProgress> progress,
        CancellationToken cancellationToken = default,
        bool appearanceOnly = false)
    {
        Directory.CreateDirectory(clientDir);
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                LogDiagnostic($"UPDATE_ATTEMPT attempt={attempt} manifest={UpdateManifestUrl}");
                var preferences = X3Preferences.Load(null);
                var updater = new LauncherUpdater();
                await updater.UpdateAsync(
                    clientDir,
                    UpdateManifestUrl,
                    progress,
                    cancellationToken,
                    preferences.InterfaceStyle,
                    preferences.GraphicsPackage,
                    appearanceOnly);
                LoadConfig();
                return;
            }
            catch (Exception ex) when (attempt < 3 && IsTransientUpdateFailure(ex))
            {
                lastError = ex;
                LogDiagnostic($"UPDATE_RETRY attempt={attempt} error={ex.Message}");
                // The delay honours the token, so cancelling during a pause throws out of the
                // method.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken);
            }
        }
        throw lastError ?? new InvalidOperationException("Client update failed.");
    }

    /// <summary>
    /// HTTP errors, I/O errors and task cancellations are the kinds counted as worth a retry.
    /// </summary>
    private static bool IsTransientUpdateFailure(Exception ex)
    {
        return ex is HttpRequestException || ex is IOException || ex is TaskCanceledException;
    }

    /// <summary>
    /// One shared client for registration; its 10 s timeout shows up as the
    /// OperationCanceledException that RegisterAccountAsync maps to a timeout code.
    /// </summary>
    private static readonly HttpClient RegistrationHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    private string BuildDefaultOwnerClientApiBaseUrl()
    {
        if (!IsLocalTest)
            return ProductionWebsiteBaseUrl.TrimEnd('/') + "/owner-client";

        var updateUrl = UpdateManifestUrl;
        if (updateUrl.EndsWith("/launcher/manifest.json", StringComparison.OrdinalIgnoreCase))
            return updateUrl[..^"/launcher/manifest.json".Length] + "/owner-client";

        return "http://127.0.0.1:8081/owner-client";
    }

    /// <summary>
    /// Reads the client INI with defaults for missing keys. An explicit Launcher DisplayMode wins;
    /// otherwise BboShasi equal to 1 means Fullscreen and anything else means Windowed. The locale
    /// is RU if either the language is Russia or the launcher nation code is ru_ru.
    /// </summary>
    public GameSettings LoadGameSettings()
    {
        var ini = new IniDocument(SettingsPath);
        var language = ini.Read("Setup", "Language", "Europe");
        var nationFromLauncher = ReadMiniLauncherValue("NationalSetting", "NationCode", language);
        var displayMode = NormalizeDisplayMode(ini.Read("Launcher", "DisplayMode", ""));
        if (displayMode.Length == 0)
            displayMode = ini.ReadInt("RenderState", "BboShasi", 1) == 1 ? "Fullscreen" : "Windowed";

        return new GameSettings
        {
            Width = ini.ReadInt("RenderState", "ScreenXSize", 1024),
            Height = ini.ReadInt("RenderState", "ScreenYSize", 768),
            DisplayMode = displayMode,
            Locale = NormalizeLocale(language, nationFromLauncher),
            Bits = ini.ReadInt("RenderState", "RenderBits", 32),
            Gamma = ini.ReadDouble("RenderState", "Gamma", 1.0),
            DynamicLight = ini.ReadInt("RenderState", "DynamicLight", 3),
            ShadowDetail = ini.ReadInt("RenderState", "ShadowDetail", 3),
            MusicVol = ini.ReadDouble("Sound", "MusicVol", 1.0),
            SoundVol = ini.ReadDouble("Sound", "SoundVol", 1.0),
            AmbVol = ini.ReadDouble("Sound", "AmbVol", 1.0),
            LoginAddress = ReadMiniLauncherValue("Server", "LogginAddress", "127.0.0.1:22101"),
            ServerAddress = ReadMiniLauncherValue("Server", "ServerAddress", "127.0.0.1:37780")
        };
    }

    /// <summary>
    /// Each single-field save loads the full settings and saves them all back, so SaveGameSettings
    /// normalization and screen fitting apply every time.
    /// </summary>
    public void SaveDisplayMode(string displayMode)
    {
        var settings = LoadGameSettings();
        settings.DisplayMode = NormalizeDisplayMode(displayMode);
        SaveGameSettings(settings);
    }

    public void SaveResolution(int width, int height)
    {
        var settings = LoadGameSettings();
        settings.Width = width;
        settings.Height = height;
        SaveGameSettings(settings);
    }

    /// <summary>
    /// Only "RU" and "EN" are accepted and anything else is ignored. Only the language and nation
    /// keys are written, leaving the other settings alone.
    /// </summary>
    public void SaveGameLanguage(string language)
    {
        if (language != "RU" && language != "EN") return;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var ini = new IniDocument(SettingsPath);
        ini.Write("Setup", "Language", language == "RU" ? "Russia" : "Europe");
        ini.Save();
        var launcherIni = new IniDocument(MiniLauncherIniPath);
        launcherIni.Write("NationalSetting", "OverrideNationalCode", "true");
        launcherIni.Write("NationalSetting", "NationCode", language == "RU" ? "ru_ru" : "en_gb");
        launcherIni.Save();
        LoadConfig();
    }

    public void SaveLocale(string locale)
    {
        var settings = LoadGameSettings();
        // Anything other than EU, in any case, becomes RU.
        settings.Locale = locale.Equals("EU", StringComparison.OrdinalIgnoreCase) ? "EU" : "RU";
        SaveGameSettings(settings);
    }

    /// <summary>
    /// An unknown display mode normalizes to an empty string. Screen fitting then takes the
    /// windowed branch, the render keys get windowed values, and the empty Launcher DisplayMode
    /// makes the next load fall back to BboShasi=0, which is Windowed.
    /// </summary>
    public void SaveGameSettings(GameSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        settings.DisplayMode = NormalizeDisplayMode(settings.DisplayMode);
        settings.Locale = settings.Locale.Equals("EU", StringComparison.OrdinalIgnoreCase) ? "EU" : "RU";
        FitSettingsToScreen(settings);

        var ini = new IniDocument(SettingsPath);
        ini.Write("Setup", "Language", settings.Locale == "RU" ? "Russia" : "Europe");
        ini.Write("RenderState", "ScreenXSize", settings.Width.ToString());
        ini.Write("RenderState", "ScreenYSize", settings.Height.ToString());
        ini.Write("RenderState", "RenderBits", settings.Bits.ToString());
        // The same mode is written under several keys and value styles so that each reader of the
        // file sees a consistent choice.
        ini.Write("RenderState", "BboShasi", settings.DisplayMode == "Fullscreen" ? "1" : "0");
        ini.Write("RenderState", "bFullScreen", settings.DisplayMode == "Fullscreen" ? "TRUE" : "FALSE");
        ini.Write("RenderState", "FullScreen", settings.DisplayMode == "Fullscreen" ? "1" : "0");
        ini.Write("RenderState", "Windowed", settings.DisplayMode == "Fullscreen" ? "0" : "1");
        ini.Write("RenderState", "BorderlessWindow", settings.DisplayMode == "Borderless" ? "1" : "0");
        // Invariant culture with one decimal: 1 is written as "1.0" and never "1,0" under a
        // comma-decimal culture.
        ini.Write("RenderState", "Gamma", settings.Gamma.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        ini.Write("RenderState", "DynamicLight", settings.DynamicLight.ToString());
        ini.Write("RenderState", "ShadowDetail", settings.ShadowDetail.ToString());
        // An existing launcher version is kept; 677 is written only when the key is absent.
        ini.Write("Launcher", "LauncherVersion", ini.Read("Launcher", "LauncherVersion", "677"));
        ini.Write("Launcher", "DisplayMode", settings.DisplayMode);
        ini.Write("Sound", "MusicVol", settings.MusicVol.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        ini.Write("Sound", "SoundVol", settings.SoundVol.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        ini.Write("Sound", "AmbVol", settings.AmbVol.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        ini.Save();

        var launcherIni = new IniDocument(MiniLauncherIniPath);
        // The addresses round-trip from the launcher INI through LoadGameSettings, so they are
        // unchanged unless the caller edited them.
        launcherIni.Write("Server", "LogginAddress", settings.LoginAddress);
        launcherIni.Write("Server", "ServerAddress", settings.ServerAddress);
        launcherIni.Write("Server", "OverrideServerAddress", "true");
        launcherIni.Write("Server", "OverrideServerSelection", "true");
        launcherIni.Write("Server", "ServerIndexSelect", "0");
        launcherIni.Write("NationalSetting", "OverrideNationalCode", "true");
        launcherIni.Write("NationalSetting", "NationCode", settings.Locale == "RU" ? "ru_ru" : "en_gb");
        var clientPrefix = GetClientConfigPrefix();
        launcherIni.Write("ClientSetting", "DefaultSetTmpPath", Path.Combine(clientPrefix, "System", "DefaultSet.tmp"));
        launcherIni.Write("ClientSetting", "ClientBinaryPath", Path.Combine(clientPrefix, "RF_Online.bin"));
        launcherIni.Write("ClientSetting", "ClientWorkingDirectory", EnsureTrailingSlash(clientPrefix));
        launcherIni.Save();

        LoadConfig();
    }

    /// <summary>
    /// Gives the client directory relative to the launcher root: "." when they are the same,
    /// ".\\Client" for a child named Client, and a "..\\" path unchanged when the client lies
    /// outside the root.
    /// </summary>
    private string GetClientConfigPrefix()
    {
        var relative = Path.GetRelativePath(launcherDir, clientDir);
        if (string.IsNullOrWhiteSpace(relative) || relative == ".")
            return ".";

        if (!relative.StartsWith(".", StringComparison.Ordinal))
            return ".\\" + relative;

        return relative;
    }

    /// <summary>
    /// Always adds a backslash whatever the platform separator is, so "." becomes ".\\".
    /// </summary>
    private static string EnsureTrailingSlash(string path)
    {
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "\\";
    }

    /// <summary>
    /// Runs on the network client's thread. Once the attempt is no longer pending, late events are
    /// ignored, so the first fail or complete decides the outcome. Callback states not listed here
    /// are ignored.
    /// </summary>
    private void OnClientEvent(NetworkClientEventArgs e, NetworkClient client, LoginAttemptState<Default_Set> attempt, int worldIndex)
    {
        if (!attempt.IsPending) return;
        switch (e.CState)
        {
            case NetworkClientEventArgs.Callback.CRYPTO_KEY_INFORM:
                attempt.MarkCrypto();
                break;
            case NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_WRONG_LOGIN:
                attempt.Fail("Неверный логин. Введи имя игрового аккаунта точно как при регистрации, включая регистр букв.");
                break;
            case NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_REJECTED:
                attempt.Fail($"Сервер отклонил вход (код {e.AuthenticationStatus}). Проверь логин, регистр букв и выбранный сервер. Если ошибка повторяется, сообщи код поддержке.");
                break;
            case NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_WRONG_PW:
                attempt.Fail("Неверный пароль. Проверь регистр, раскладку и пароль после последней смены.");
                break;
            case NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_SERVER_CLOSED:
                attempt.Fail("Сервер входа временно недоступен. Повтори попытку позже.");
                break;
            case NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_ALREADY_IN_GAME:
                attempt.Fail("Аккаунт уже в игре. Заверши предыдущую сессию и повтори вход.");
                break;
            case NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_BANNED:
                attempt.Fail("Вход в аккаунт заблокирован. Обратись в поддержку.");
                break;
            case NetworkClientEventArgs.Callback.SERVER_LIST_INFORM:
                SetStatus("Мир найден, выбираю World " + worldIndex.ToString() + ".");
                // The world is requested as soon as the server list arrives; the session result
                // that follows completes the attempt.
                client.SelectWordlRequest(worldIndex);
                break;
            case NetworkClientEventArgs.Callback.SERVER_SESSION_RESULT:
                attempt.Complete(e.DefaultSet);
                break;
        }
    }

    /// <summary>
    /// Config is loaded only when the loader reports that its files exist; otherwise nothing is
    /// applied.
    /// </summary>
    private void LoadConfig()
    {
        var loader = new LoadConfigData(MiniLauncherIniPath, SettingsPath);
        if (loader.IsExist()) loader.Load();
    }

    /// <summary>
    /// The file is reopened on each call with no caching, so a value saved a moment earlier is seen
    /// at once.
    /// </summary>
    private string ReadMiniLauncherValue(string section, string key, string fallback)
    {
        var ini = new IniDocument(MiniLauncherIniPath);
        return ini.Read(section, key, fallback);
    }

    /// <summary>
    /// Allows an optional leading "!" and then 4 to 12 word characters, with the whole string
    /// capped at 12. "!abcd" passes, but "!" followed by 12 characters is 13 long and fails.
    /// </summary>
    private static bool ValidateLogin(string value)
    {
        return value.Length <= 12 && Regex.IsMatch(value, @"^!?[A-Za-z0-9_]{4,12}$");
    }

    /// <summary>
    /// Registration uses the same 4 to 12 character set without the "!" form.
    /// </summary>
    private static bool ValidatePublicRegistrationLogin(string value)
    {
        return Regex.IsMatch(value, @"^[A-Za-z0-9_]{4,12}$");
    }

    private static bool ValidatePassword(string value)
    {
        return Regex.IsMatch(value, @"^[A-Za-z0-9_!@#$%^&*.-]{6,12}$");
    }

    /// <summary>
    /// Borderless takes the primary screen size, or 1920×1080 when no screen is reported.
    /// Fullscreen clamps to 800..screen width and 600..screen height. Windowed clamps to the
    /// display metrics provider's bounds instead. Max keeps each upper bound at least the minimum,
    /// so Clamp never gets max below min on a small display. On a 1920-wide screen, 2560 becomes
    /// 1920 and 640 becomes 800.
    /// </summary>
    private static void FitSettingsToScreen(GameSettings settings)
    {
        var screen = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
        var mode = settings.DisplayMode;
        if (mode == "Borderless")
        {
            settings.Width = screen.Width;
            settings.Height = screen.Height;
            return;
        }
        if (mode == "Fullscreen")
        {
            settings.Width = Math.Clamp(settings.Width, 800, Math.Max(800, screen.Width));
            settings.Height = Math.Clamp(settings.Height, 600, Math.Max(600, screen.Height));
            return;
        }
        var clientBounds = PrimaryDisplayMetricsProvider.GetBounds();
        var maxWindowWidth = Math.Max(800, clientBounds.Width);
        var maxWindowHeight = Math.Max(600, clientBounds.Height);
        settings.Width = Math.Clamp(settings.Width, 800, maxWindowWidth);
        settings.Height = Math.Clamp(settings.Height, 600, maxWindowHeight);
    }

    /// <summary>
    /// Returns an empty string for unknown values, which callers treat as no explicit mode.
    /// </summary>
    private static string NormalizeDisplayMode(string value)
    {
        if (value.Equals("Fullscreen", StringComparison.OrdinalIgnoreCase)) return "Fullscreen";
        if (value.Equals("Borderless", StringComparison.OrdinalIgnoreCase)) return "Borderless";
        if (value.Equals("Windowed", StringComparison.OrdinalIgnoreCase)) return "Windowed";
        return "";
    }

    private static string NormalizeLocale(string language, string nation)
    {
        if (language.Equals("Russia", StringComparison.OrdinalIgnoreCase) || nation.Equals("ru_ru", StringComparison.OrdinalIgnoreCase))
            return "RU";
        return "EU";
    }

    /// <summary>
    /// Kills client processes whose main window title contains the given text; a failed kill is
    /// ignored.
    /// </summary>
    private static void KillDuplicateClientDialogs()
    {
        foreach (var process in Process.GetProcessesByName("RF_Online.bin"))
        {
            if (process.MainWindowTitle.Contains("Многократ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Tried in order: the configured binary path, which must name the client binary in the root or
    /// a direct child and exist; then the configured working directory under the same rule; then
    /// the root itself; then RF_Onlinine_Client; then Client. If none holds the binary,
    /// RF_Onlinine_Client is returned even though it may not exist yet.
    /// </summary>
    private static string ResolveClientDir(string launcherRoot)
    {
        var miniIni = Path.Combine(launcherRoot, "MiniLauncher.ini");
        if (File.Exists(miniIni))
        {
            var mini = new IniDocument(miniIni);
            var configured = mini.Read("ClientSetting", "ClientBinaryPath", "");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                var configuredPath = LegacyClientDirectory.Normalize(Path.Combine(launcherRoot, configured));
                if (Path.GetFileName(configuredPath).Equals("RF_Online.bin", StringComparison.OrdinalIgnoreCase)
                    && IsLocalClientDirectory(launcherRoot, Path.GetDirectoryName(configuredPath))
                    && File.Exists(configuredPath))
                    return Path.GetDirectoryName(configuredPath) ?? launcherRoot;
            }

            var workingDirectory = mini.Read("ClientSetting", "ClientWorkingDirectory", "");
            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                var configuredDirectory = LegacyClientDirectory.Normalize(Path.Combine(launcherRoot, workingDirectory));
                if (IsLocalClientDirectory(launcherRoot, configuredDirectory)
                    && File.Exists(Path.Combine(configuredDirectory, "RF_Online.bin")))
                    return configuredDirectory;
            }
        }

        var launcherRootClient = Path.Combine(launcherRoot, "RF_Onlinine_Client");
        if (File.Exists(Path.Combine(launcherRoot, "RF_Online.bin")))
        {
            return launcherRoot;
        }

        if (File.Exists(Path.Combine(launcherRootClient, "RF_Online.bin")))
        {
            return launcherRootClient;
        }

        var legacyClient = Path.Combine(launcherRoot, "Client");
        if (File.Exists(Path.Combine(legacyClient, "RF_Online.bin")))
        {
            return legacyClient;
        }

        return launcherRootClient;
    }

    /// <summary>
    /// True when the candidate is the root or exactly one level below it: root\Client passes,
    /// root\a\b does not.
    /// </summary>
    private static bool IsLocalClientDirectory(string root, string? candidate)
    {
        root = Path.TrimEndingDirectorySeparator(LegacyClientDirectory.Normalize(root));
        candidate = Path.TrimEndingDirectorySeparator(LegacyClientDirectory.Normalize(candidate));
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
            || root.Equals(Path.GetDirectoryName(candidate), StringComparison.OrdinalIgnoreCase);
    }

    private void SetStatus(string text)
    {
        LogDiagnostic(text);
        StatusChanged?.Invoke(text);
    }

    /// <summary>
    /// Appends a local-time timestamped line to TalneVel.log in the client directory; any write
    /// failure, such as a missing directory, is dropped.
    /// </summary>
    public void LogDiagnostic(string text)
    {
        try
        {
            File.AppendAllText(Path.Combine(clientDir, "TalneVel.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Property names are lowercase to match the JSON keys, because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class RegistrationApiResponse
    {
        public bool ok { get; set; }
        public string error { get; set; } = "";
    }
}
