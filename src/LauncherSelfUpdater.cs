/*
 * Checks a signed release manifest and stages a hash-verified launcher executable in a per-user
 * update directory. It then starts that executable with an apply-self-update argument, and the
 * same class handles that second process through ApplyUpdate. CheckAndStartAsync downloads and
 * verifies the metadata, names the staged binary after its SHA-256, and passes the target path and
 * its own process id to the staged copy. ApplyUpdate waits for that parent to exit and takes a
 * per-target named mutex. It verifies a separately signed security manifest bound to the running
 * binary, swaps launcher, manifest and signature through pending files with backups, and restores
 * them if the relaunch fails.
 */
using System.Net.Http.Headers;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiniLauncher.Helper;
using System.Windows.Forms;

namespace TalneVel;

public sealed class LauncherSelfUpdater
{
    /// <summary>
    /// One client is shared by every download in both phases and is created once per process.
    /// </summary>
    private static readonly HttpClient Http = X3DownloadTransport.CreateClient();
    /// <summary>
    /// Size caps applied by DownloadSmallAsync: 128 KiB for the release manifest, 8 MiB for the
    /// security manifest and 16 KiB for any signature.
    /// </summary>
    private const int MaxManifestBytes = 131072;
    private const int MaxSecurityManifestBytes = 8388608;
    private const int MaxSignatureBytes = 16384;
    /// <summary>
    /// 128 KiB, used both as the file buffer for hashing and as the copy buffer for the binary
    /// download.
    /// </summary>
    private const int BufferBytes = 131072;
    /// <summary>
    /// These are fixed absolute addresses rather than being derived from the release manifest
    /// address, because ApplyUpdate receives no manifest address on its command line.
    /// </summary>
    private const string SecurityManifestUrl = "https://downloads.game-updates.example/x3/launcher/direct/files/.omega-security-manifest.json";
    private const string SecuritySignatureUrl = "https://downloads.game-updates.example/x3/launcher/direct/files/.omega-security-manifest.json.sig";

    /// <summary>
    /// Owns a mutex that the current thread already holds. Mutex ownership is tied to a thread, so
    /// Dispose must run on the thread that acquired it, which ApplyUpdate's synchronous using scope
    /// provides.
    /// </summary>
    private sealed class UpdateLock : IDisposable
    {
        private readonly System.Threading.Mutex mutex;

        internal UpdateLock(System.Threading.Mutex value)
        {
            mutex = value;
        }

        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Raw manifest and signature bytes exactly as downloaded, so the bytes written to disk are the
    /// same bytes whose signature was verified.
    /// </summary>
    private sealed record SecurityPayload(byte[] Manifest, byte[] Signature);

    /// <summary>
    /// Returns true once a helper process has been started. It returns false when there is nothing
    /// to do: a transition-bootstrap- version, or the running file already matches the published
    /// hash and already sits at the resolved target. An invalid manifest, signature, origin or hash
    /// throws.
    /// </summary>
    public async Task<bool> CheckAndStartAsync(
        string manifestUrl,
        string launcherPath,
        CancellationToken cancellationToken,
        Action<UpdateProgress>? progress = null,
        string? installRoot = null,
        string? clientRoot = null)
    {
        // The target is resolved first, so inconsistent installRoot or clientRoot values fail
        // before any cache work or network access.
        var updateTarget = ResolveUpdateTarget(launcherPath, installRoot, clientRoot);
        progress?.Invoke(new UpdateProgress(0, 0, "Checking", 0, "RF Omega Protocol Launcher.exe", 0, 0, 0));
        var updateDir = GetUpdateDirectory();
        Directory.CreateDirectory(updateDir);
        // Cleanup runs before staging, so stale files older than seven days are removed. The
        // running launcher file is skipped even if it lives in the cache.
        CleanupUpdateCache(updateDir, launcherPath);

        var manifestUri = new Uri(manifestUrl, UriKind.Absolute);
        EnsureSecureTransport(manifestUri);
        var manifestBytes = await DownloadSmallAsync(manifestUri, MaxManifestBytes, cancellationToken);
        // The signature check is skipped only for loopback manifests. Combined with
        // EnsureSecureTransport, plain HTTP is also accepted only there. The signature is fetched
        // from the manifest address plus .sig and is read as ASCII text. It is checked against the
        // raw manifest bytes, before any BOM is stripped.
        if (!manifestUri.IsLoopback)
        {
            var signature = await DownloadSmallAsync(new Uri(manifestUri.AbsoluteUri + ".sig"), MaxSignatureBytes, cancellationToken);
            if (!LauncherManifestTrust.Verify(manifestBytes, Encoding.ASCII.GetString(signature)))
                throw new InvalidOperationException("Launcher update manifest signature is invalid.");
        }
        // A BOM is stripped before parsing, and property names match case-insensitively. A null
        // result is rejected by ValidateManifest on the next line.
        var manifest = JsonSerializer.Deserialize<LauncherReleaseManifest>(Utf8JsonPayload.WithoutBom(manifestBytes), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        ValidateManifest(manifest);
        // A version with this prefix stops the check before anything is downloaded or staged.
        if (manifest!.Version.StartsWith("transition-bootstrap-", StringComparison.OrdinalIgnoreCase))
            return false;
        // manifest.Url may be relative; it is resolved against the manifest address and must then
        // keep the same scheme, host and port.
        var fileUri = new Uri(manifestUri, manifest.Url);
        EnsureSameOrigin(manifestUri, fileUri);
        // When the running file already matches the published hash, nothing is downloaded. It may
        // still need copying to the resolved target, for example when it runs from a downloads
        // folder while the target is the install root.
        if ((await Sha256FileAsync(launcherPath, cancellationToken)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            if (LegacyClientDirectory.Normalize(launcherPath).Equals(updateTarget, StringComparison.OrdinalIgnoreCase))
                return false;

            // The running file becomes the staged source under the same hash-based name a download
            // would use. The copy is verified again after File.Copy, and a wrong-hash leftover at
            // that path has already been deleted by IsVerifiedStagedFileAsync.
            var canonicalStage = Path.Combine(updateDir, manifest.Sha256 + ".exe");
            if (!await IsVerifiedStagedFileAsync(canonicalStage, manifest.Size, manifest.Sha256, cancellationToken))
            {
                File.Copy(launcherPath, canonicalStage, true);
                if (!await IsVerifiedStagedFileAsync(canonicalStage, manifest.Size, manifest.Sha256, cancellationToken))
                    throw new InvalidDataException("Canonical recovery source hash mismatch.");
            }
            // If the target is just the fixed-name file beside the running launcher, the
            // launcher's own path is passed. Then ApplyUpdate sees a requested path that differs
            // from the canonical one when the launcher was renamed, and it backs up the existing
            // fixed-name file before overwriting it.
            StartUpdateHelper(
                canonicalStage,
                updateTarget.Equals(CanonicalTarget(launcherPath), StringComparison.OrdinalIgnoreCase) ? launcherPath : updateTarget);
            return true;
        }

        // The file name equals the expected hash, so a fully verified earlier download is reused.
        // Otherwise DownloadResumableAsync continues any .download partial that sits beside this
        // path.
        var stagedPath = Path.Combine(updateDir, manifest.Sha256 + ".exe");
        if (!await IsVerifiedStagedFileAsync(stagedPath, manifest.Size, manifest.Sha256, cancellationToken))
            await DownloadResumableAsync(fileUri, stagedPath, manifest.Size, manifest.Sha256, cancellationToken, progress);

        StartUpdateHelper(
            stagedPath,
            updateTarget.Equals(CanonicalTarget(launcherPath), StringComparison.OrdinalIgnoreCase) ? launcherPath : updateTarget);
        return true;
    }

    /// <summary>
    /// With both roots null, the target is the fixed launcher name in the launcher's own folder. A
    /// single null or any blank root throws. The install root must be owned and equal the client
    /// root or its parent. Example: with install D:\Game and client D:\Game\Client, a launcher in
    /// D:\Game or D:\Game\Client keeps its folder, while one elsewhere targets D:\Game.
    /// </summary>
    internal static string ResolveUpdateTarget(string launcherPath, string? installRoot, string? clientRoot)
    {
        var source = LegacyClientDirectory.Normalize(launcherPath);
        if (installRoot is null && clientRoot is null)
            return CanonicalTarget(source);
        if (string.IsNullOrWhiteSpace(installRoot) || string.IsNullOrWhiteSpace(clientRoot))
            throw new InvalidDataException("Не удалось определить папку установки игры.");

        var install = Path.TrimEndingDirectorySeparator(LegacyClientDirectory.Normalize(installRoot));
        var client = Path.TrimEndingDirectorySeparator(LegacyClientDirectory.Normalize(clientRoot));
        var clientParent = Path.GetDirectoryName(client);
        if (!X3Install.IsOwnedRoot(install) || (!install.Equals(client, StringComparison.OrdinalIgnoreCase) &&
                                                !install.Equals(clientParent, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Выберите папку установки RF Omega ×3 в настройках лаунчера.");
        }

        var parent = Path.GetDirectoryName(source)!;
        if (parent.Equals(client, StringComparison.OrdinalIgnoreCase) ||
            parent.Equals(clientParent, StringComparison.OrdinalIgnoreCase))
            return CanonicalTarget(source);
        return CanonicalTarget(Path.Combine(install, "RF Omega Protocol Launcher.exe"));
    }

    /// <summary>
    /// Starts the staged binary directly, without the shell, from its own folder. The three
    /// arguments are the apply flag, the normalized target and this process id, which ApplyUpdate
    /// waits on. The process handle is not kept.
    /// </summary>
    private static void StartUpdateHelper(string stagedPath, string launcherPath)
    {
        var startInfo = new ProcessStartInfo(stagedPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(stagedPath) ?? GetUpdateDirectory()
        };
        startInfo.ArgumentList.Add("--apply-self-update");
        startInfo.ArgumentList.Add(LegacyClientDirectory.Normalize(launcherPath));
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        LegacyClientDirectory.PrepareStart(startInfo);
        Process.Start(startInfo);
    }

    /// <summary>
    /// Keeps the folder but forces the fixed launcher file name. A folder that is a reparse point,
    /// such as a junction or symbolic link, is refused, so the write cannot be redirected
    /// elsewhere.
    /// </summary>
    private static string CanonicalTarget(string targetPath)
    {
        var directory = Path.GetDirectoryName(LegacyClientDirectory.Normalize(targetPath))!;
        if ((new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Launcher directory cannot be a reparse point.");
        return Path.Combine(directory, "RF Omega Protocol Launcher.exe");
    }

    /// <summary>
    /// Runs only when the update was requested for a differently named file and a fixed-name file
    /// already exists in that folder. It copies that file, without overwrite, into a new GUID-named
    /// folder under Preserved, then confirms the copy by comparing SHA-256 hashes.
    /// </summary>
    private static void PreserveCanonicalFile(string requestedPath, string canonicalPath, string? preservationRoot = null)
    {
        if (LegacyClientDirectory.Normalize(requestedPath).Equals(canonicalPath, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(canonicalPath))
        {
            return;
        }
        if ((File.GetAttributes(canonicalPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Launcher target cannot be a reparse point.");
        var root = preservationRoot ?? Path.Combine(GetUpdateDirectory(), "Preserved");
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var backup = Path.Combine(directory, "RF Omega Protocol Launcher.exe");
        File.Copy(canonicalPath, backup, false);
        if (!Sha256File(backup).Equals(Sha256File(canonicalPath), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Canonical launcher backup verification failed.");
    }

    /// <summary>
    /// Runs inside the staged helper process, so Environment.ProcessPath is the new binary. It
    /// returns 0 after the updated launcher has been started. It returns 3 after any failure, which
    /// is logged and shown to the user.
    /// </summary>
    public static int ApplyUpdate(string targetPath, int parentProcessId)
    {
        string? updateDirectory = null;
        try
        {
            try
            {
                // GetProcessById throws ArgumentException when the parent has already exited, and
                // the empty catch treats that as done. A parent still running after 30 seconds
                // aborts the update.
                using var parent = Process.GetProcessById(parentProcessId);
                if (!parent.WaitForExitPolled(30_000))
                    throw new IOException("Закройте предыдущее окно лаунчера и повторите запуск.");
            }
            catch (ArgumentException)
            {
            }

            var requestedPath = LegacyClientDirectory.Normalize(targetPath);
            targetPath = CanonicalTarget(requestedPath);
            // The lock is keyed on the canonical target and held until this method returns,
            // relaunch included. Another helper updating the same target waits up to 35 seconds
            // for it.
            using var updateLock = AcquireUpdateLock(targetPath);
            // Instances running from the target path are asked to close so the file can be
            // replaced. Any lock that remains is handled by the retries in MoveWithRetry.
            CloseDuplicateLauncherWindows(targetPath);
            var sourcePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Cannot resolve updater path.");
            updateDirectory = Path.GetDirectoryName(LegacyClientDirectory.Normalize(targetPath))
                ?? throw new InvalidOperationException("Invalid launcher target path.");
            Directory.CreateDirectory(updateDirectory);
            // The security payload is fetched and bound to this binary before anything on disk
            // changes, so a download or validation failure leaves the installation as it was.
            var security = DownloadSecurityPayloadAsync(sourcePath, CancellationToken.None).GetAwaiter().GetResult();
            var clientRoot = ResolveSecurityInstallRoot(updateDirectory);
            PreserveCanonicalFile(requestedPath, targetPath, null);
            // Returns the folder holding the previous launcher, manifest and signature; it is used
            // only if starting the new launcher fails.
            var rollbackDirectory = ReplaceLauncherAndManifestAtomic(
                sourcePath,
                LegacyClientDirectory.Normalize(targetPath),
                clientRoot,
                security,
                null);
            try
            {
                var startInfo = new ProcessStartInfo(targetPath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = updateDirectory
                };
                LegacyClientDirectory.PrepareStart(startInfo);
                Process.Start(startInfo);
            }
            catch
            {
                // If the new launcher cannot be started, the previous files are copied back. The
                // exception is then rethrown so the outer handler logs it and returns 3.
                RestoreInstalledSetFromRollback(
                    LegacyClientDirectory.Normalize(targetPath),
                    clientRoot,
                    rollbackDirectory);
                throw;
            }
            return 0;
        }
        catch (Exception ex)
        {
            WriteUpdaterError(ex);
            MessageBox.Show(
                "Лаунчер не был обновлён. Исходная установка сохранена.\r\n\r\nПричина: " + ex.Message,
                "RF Omega Protocol — ошибка обновления",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 3;
        }
    }

    /// <summary>
    /// A process is matched first by name, then by its exact normalized main-module path, and this
    /// process is skipped. Matches are only asked to close their main window, with a wait of up to
    /// 15 seconds when the request was sent. Processes whose module cannot be read are skipped.
    /// </summary>
    private static void CloseDuplicateLauncherWindows(string targetPath)
    {
        var expected = LegacyClientDirectory.Normalize(targetPath);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected)))
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId)
                    continue;
                try
                {
                    var actual = process.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(actual) ||
                        !LegacyClientDirectory.Normalize(actual).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (process.CloseMainWindow())
                        process.WaitForExit(15_000);
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }
    }

    /// <summary>
    /// At least one attempt is always made. Only IO and access errors are retried, every 500 ms
    /// until the timeout passes, so 45 seconds allows about 90 attempts. Any other exception
    /// escapes immediately, and the final failure wraps the last error.
    /// </summary>
    private static void MoveWithRetry(string sourcePath, string targetPath, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        Exception? lastError = null;
        do
        {
            try
            {
                File.Move(sourcePath, targetPath, true);
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
            }
            Thread.Sleep(500);
        }
        while (timer.Elapsed < timeout);
        throw new IOException(
            "Launcher target remained locked after waiting for duplicate instances to close.",
            lastError);
    }

    /// <summary>
    /// Each download has its own cap: 8 MiB for the manifest and 16 KiB for the signature.
    /// Validation checks the pair against the binary at sourceLauncherPath.
    /// </summary>
    private static async Task<SecurityPayload> DownloadSecurityPayloadAsync(
        string sourceLauncherPath,
        CancellationToken cancellationToken)
    {
        var manifestUri = new Uri(SecurityManifestUrl, UriKind.Absolute);
        var signatureUri = new Uri(SecuritySignatureUrl, UriKind.Absolute);
        var manifest = await DownloadSmallAsync(manifestUri, MaxSecurityManifestBytes, cancellationToken);
        var signature = await DownloadSmallAsync(signatureUri, MaxSignatureBytes, cancellationToken);
        return await ValidateSecurityPayloadAsync(manifest, signature, sourceLauncherPath, cancellationToken);
    }

    /// <summary>
    /// The signature is checked over the raw bytes before any parsing. The manifest must pass
    /// IsX3Release and hold exactly one entry with category launcher and the fixed launcher path.
    /// That entry's size and hash must match the running binary, so zero or duplicate entries fail,
    /// and so does a null parse, which yields an empty array.
    /// </summary>
    private static async Task<SecurityPayload> ValidateSecurityPayloadAsync(
        byte[] manifest,
        byte[] signature,
        string sourceLauncherPath,
        CancellationToken cancellationToken)
    {
        if (!LauncherManifestTrust.Verify(manifest, Encoding.ASCII.GetString(signature)))
            throw new InvalidDataException("Security manifest signature is invalid.");

        var parsed = JsonSerializer.Deserialize<OmegaSecurityManifest>(
            Utf8JsonPayload.WithoutBom(manifest),
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        var sourceHash = await Sha256FileAsync(sourceLauncherPath, cancellationToken);
        var sourceSize = new FileInfo(sourceLauncherPath).Length;
        var launcherEntries = parsed?.Files
            .Where(item => item.Category.Equals("launcher", StringComparison.OrdinalIgnoreCase) &&
                           item.Path.Equals("RF Omega Protocol Launcher.exe", StringComparison.OrdinalIgnoreCase))
            .ToArray() ?? [];
        if (!OmegaSecurityManifestVerifier.IsX3Release(parsed) ||
            launcherEntries.Length != 1 ||
            launcherEntries[0].Size != sourceSize ||
            !launcherEntries[0].Sha256.Equals(sourceHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Security manifest is not bound to this launcher release.");
        }
        return new SecurityPayload(manifest, signature);
    }

    /// <summary>
    /// When no client root is found, the manifest goes to a folder under StandaloneSecurity. That
    /// folder is named by the SHA-256 of the uppercased normalized launcher directory, so the same
    /// directory in any letter case always maps to the same folder.
    /// </summary>
    private static string ResolveSecurityInstallRoot(string launcherDirectory)
    {
        var clientRoot = ResolveClientRoot(launcherDirectory);
        if (clientRoot is not null)
            return clientRoot;
        var launcherHash = SHA256.HashData(Encoding.UTF8.GetBytes(
            LegacyClientDirectory.Normalize(launcherDirectory).ToUpperInvariant()));
        var directory = Path.Combine(
            GetUpdateDirectory(),
            "StandaloneSecurity",
            Convert.ToHexString(launcherHash));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns null when the startup root lacks the .omega-server-x3 marker file or no candidate
    /// qualifies. Candidates are checked in order: the ini client paths, the launcher folder, two
    /// fixed subfolders, then every immediate subfolder only if nothing has matched yet. More than
    /// one distinct match throws.
    /// </summary>
    private static string? ResolveClientRoot(string launcherDirectory)
    {
        launcherDirectory = Path.TrimEndingDirectorySeparator(LegacyClientDirectory.Normalize(launcherDirectory));
        launcherDirectory = X3Install.ResolveStartupRoot(launcherDirectory);
        if (!File.Exists(Path.Combine(launcherDirectory, ".omega-server-x3")))
            return null;
        var candidates = new List<string>();
        // A candidate is dropped silently if it cannot be normalized, lies outside the launcher
        // folder, lacks RF_Online.bin or is a reparse point. The trailing separator in the prefix
        // matters: for D:\Game it accepts D:\Game\Client but rejects the sibling D:\GameX.
        static void Add(string candidate, List<string> list, string launcherDirectory)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                return;
            string full;
            try
            {
                full = Path.TrimEndingDirectorySeparator(LegacyClientDirectory.Normalize(candidate));
            }
            catch
            {
                return;
            }
            var prefix = launcherDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                         Path.DirectorySeparatorChar;
            if (!full.Equals(launcherDirectory, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!File.Exists(Path.Combine(full, "RF_Online.bin")))
                return;
            if ((new DirectoryInfo(full).Attributes & FileAttributes.ReparsePoint) != 0)
                return;
            if (!list.Contains(full, StringComparer.OrdinalIgnoreCase))
                list.Add(full);
        }

        // Ini values are combined with the launcher folder. Path.Combine returns an absolute value
        // unchanged, and the prefix check in Add then rejects it if it points outside.
        var configPath = Path.Combine(launcherDirectory, "MiniLauncher.ini");
        if (File.Exists(configPath))
        {
            var config = new IniDocument(configPath);
            var binaryPath = config.Read("ClientSetting", "ClientBinaryPath", "");
            if (!string.IsNullOrWhiteSpace(binaryPath))
                Add(Path.GetDirectoryName(LegacyClientDirectory.Normalize(Path.Combine(launcherDirectory, binaryPath)))!, candidates, launcherDirectory);
            var working = config.Read("ClientSetting", "ClientWorkingDirectory", "");
            if (!string.IsNullOrWhiteSpace(working))
                Add(Path.Combine(launcherDirectory, working), candidates, launcherDirectory);
        }
        Add(launcherDirectory, candidates, launcherDirectory);
        Add(Path.Combine(launcherDirectory, "RF_Onlinine_Client"), candidates, launcherDirectory);
        Add(Path.Combine(launcherDirectory, "Client"), candidates, launcherDirectory);
        // The subfolder scan is only a fallback, because it can easily produce several matches,
        // which then throws.
        if (candidates.Count == 0)
        {
            foreach (var directory in Directory.EnumerateDirectories(launcherDirectory))
                Add(directory, candidates, launcherDirectory);
        }
        if (candidates.Count == 0)
            return null;
        if (candidates.Count != 1)
            throw new DirectoryNotFoundException("More than one client directory was found; the launcher cannot choose safely.");
        return candidates[0];
    }

    /// <summary>
    /// Existing manifest and signature files are copied into a new rollback folder. New content
    /// goes first to write-through .pending files and then replaces the live files. If either move
    /// fails, files that existed are restored, files that did not are deleted, pending files are
    /// removed and the exception is rethrown.
    /// </summary>
    private static void InstallSecurityManifestAtomic(
        string clientRoot,
        SecurityPayload security,
        string? rollbackDirectory = null)
    {
        var manifestPath = Path.Combine(clientRoot, ".omega-security-manifest.json");
        var signaturePath = Path.Combine(clientRoot, ".omega-security-manifest.json.sig");
        var backupDirectory = CreateRollbackDirectory(rollbackDirectory);
        Directory.CreateDirectory(backupDirectory);
        var manifestBackup = Path.Combine(backupDirectory, "security-manifest.previous.json");
        var signatureBackup = Path.Combine(backupDirectory, "security-manifest.previous.json.sig");
        var hadManifest = File.Exists(manifestPath);
        var hadSignature = File.Exists(signaturePath);
        if (hadManifest)
            File.Copy(manifestPath, manifestBackup, true);
        if (hadSignature)
            File.Copy(signaturePath, signatureBackup, true);

        var manifestPending = manifestPath + ".pending";
        var signaturePending = signaturePath + ".pending";
        try
        {
            WritePendingFile(manifestPending, security.Manifest);
            WritePendingFile(signaturePending, security.Signature);
            File.Move(manifestPending, manifestPath, true);
            File.Move(signaturePending, signaturePath, true);
        }
        catch
        {
            RestoreFile(manifestPath, manifestBackup, hadManifest);
            RestoreFile(signaturePath, signatureBackup, hadSignature);
            DeleteIfExists(manifestPending);
            DeleteIfExists(signaturePending);
            throw;
        }
    }

    /// <summary>
    /// The order is: back up all three files, build and hash-check every pending file, then replace
    /// the launcher with retries, the manifest and finally the signature. Building everything first
    /// means a failure before the launcher move leaves the target untouched. The returned folder
    /// holds the backups.
    /// </summary>
    private static string ReplaceLauncherAndManifestAtomic(
        string sourcePath,
        string targetPath,
        string clientRoot,
        SecurityPayload security,
        string? rollbackDirectory = null)
    {
        var updateDirectory = GetUpdateDirectory();
        var backupDirectory = CreateRollbackDirectory(rollbackDirectory);
        Directory.CreateDirectory(backupDirectory);
        var launcherBackup = Path.Combine(backupDirectory, "launcher.previous.exe");
        var manifestPath = Path.Combine(clientRoot, ".omega-security-manifest.json");
        var signaturePath = Path.Combine(clientRoot, ".omega-security-manifest.json.sig");
        var manifestBackup = Path.Combine(backupDirectory, "security-manifest.previous.json");
        var signatureBackup = Path.Combine(backupDirectory, "security-manifest.previous.json.sig");
        var hadLauncher = File.Exists(targetPath);
        var hadManifest = File.Exists(manifestPath);
        var hadSignature = File.Exists(signaturePath);
        // When an original file is absent, no backup is kept, so the absent backup later tells
        // RestoreFile and RestoreInstalledSetFromRollback to delete the new file instead of
        // copying one back.
        if (hadLauncher) File.Copy(targetPath, launcherBackup, true); else DeleteIfExists(launcherBackup);
        if (hadManifest) File.Copy(manifestPath, manifestBackup, true); else DeleteIfExists(manifestBackup);
        if (hadSignature) File.Copy(signaturePath, signatureBackup, true); else DeleteIfExists(signatureBackup);

        var launcherPending = targetPath + ".pending";
        var manifestPending = manifestPath + ".pending";
        var signaturePending = signaturePath + ".pending";
        var launcherReplaced = false;
        try
        {
            File.Copy(sourcePath, launcherPending, true);
            if (!Sha256File(launcherPending).Equals(Sha256File(sourcePath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Staged launcher hash mismatch.");
            WritePendingFile(manifestPending, security.Manifest);
            WritePendingFile(signaturePending, security.Signature);
            // Attributes such as read-only are cleared so the overwriting move can succeed.
            if (hadLauncher)
                File.SetAttributes(targetPath, FileAttributes.Normal);
            MoveWithRetry(launcherPending, targetPath, TimeSpan.FromSeconds(45));
            launcherReplaced = true;
            File.Move(manifestPending, manifestPath, true);
            File.Move(signaturePending, signaturePath, true);
        }
        catch
        {
            // The launcher is restored only if its move actually happened; otherwise the target
            // still holds the old file and needs no restore.
            if (launcherReplaced) RestoreFile(targetPath, launcherBackup, hadLauncher);
            RestoreFile(manifestPath, manifestBackup, hadManifest);
            RestoreFile(signaturePath, signatureBackup, hadSignature);
            DeleteIfExists(launcherPending);
            DeleteIfExists(manifestPending);
            DeleteIfExists(signaturePending);
            throw;
        }
        return backupDirectory;
    }

    /// <summary>
    /// For each of the three files, an existing backup is copied back over the live file, and a
    /// missing backup causes the live file to be deleted. Copying rather than moving keeps the
    /// rollback folder intact.
    /// </summary>
    private static void RestoreInstalledSetFromRollback(
        string targetPath,
        string clientRoot,
        string rollbackRoot)
    {
        var launcherBackup = Path.Combine(rollbackRoot, "launcher.previous.exe");
        var manifestBackup = Path.Combine(rollbackRoot, "security-manifest.previous.json");
        var signatureBackup = Path.Combine(rollbackRoot, "security-manifest.previous.json.sig");
        if (File.Exists(launcherBackup))
            File.Copy(launcherBackup, targetPath, true);
        else
            DeleteIfExists(targetPath);

        var manifestPath = Path.Combine(clientRoot, ".omega-security-manifest.json");
        var signaturePath = Path.Combine(clientRoot, ".omega-security-manifest.json.sig");
        if (File.Exists(manifestBackup))
            File.Copy(manifestBackup, manifestPath, true);
        else
            DeleteIfExists(manifestPath);
        if (File.Exists(signatureBackup))
            File.Copy(signatureBackup, signaturePath, true);
        else
            DeleteIfExists(signaturePath);
    }

    /// <summary>
    /// The base folder and every ancestor up to the volume root must not be reparse points. Each
    /// call then returns a new GUID-named subfolder, so backups from different runs never overwrite
    /// one another.
    /// </summary>
    private static string CreateRollbackDirectory(string? parent = null)
    {
        var directory = parent ?? Path.Combine(GetUpdateDirectory(), "Rollback");
        Directory.CreateDirectory(directory);
        for (var info = new DirectoryInfo(directory); info is not null; info = info.Parent)
        {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Update backup directory cannot be a reparse point.");
        }
        var selected = Path.Combine(directory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(selected);
        return selected;
    }

    /// <summary>
    /// The mutex name comes from the hex SHA-256 of the uppercased normalized target, so different
    /// letter cases of one path share a lock. The Local\ prefix limits it to the current session.
    /// An abandoned mutex now belongs to this thread and counts as acquired, and a 35-second
    /// timeout throws.
    /// </summary>
    private static IDisposable AcquireUpdateLock(string target)
    {
        var keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(LegacyClientDirectory.Normalize(target).ToUpperInvariant()));
        var key = Convert.ToHexString(keyBytes);
        var mutex = new System.Threading.Mutex(false, "Local\\VALVITIA_X3_UPDATE_" + key);
        bool owns;
        try { owns = mutex.WaitOne(TimeSpan.FromSeconds(35)); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
        {
            mutex.Dispose();
            throw new IOException("Обновление уже выполняется. Дождитесь завершения другого окна лаунчера.");
        }
        return new UpdateLock(mutex);
    }

    /// <summary>
    /// The per-user base folder shared by staged binaries, partial downloads, Rollback, Preserved,
    /// StandaloneSecurity and the update log.
    /// </summary>
    private static string GetUpdateDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RF Omega Protocol",
            "Updates",
            "X3");
    }

    /// <summary>
    /// Cleanup is best effort: every error is swallowed, so it never blocks an update check. Only
    /// top-level .exe, .download and .pending files are removed, along with security-backup-*
    /// folders. Rollback and Preserved folders stay.
    /// </summary>
    private static void CleanupUpdateCache(string updateDir, string launcherPath)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(updateDir, "*", SearchOption.TopDirectoryOnly))
            {
                if (LegacyClientDirectory.Normalize(file).Equals(LegacyClientDirectory.Normalize(launcherPath), StringComparison.OrdinalIgnoreCase))
                    continue;
                var extension = Path.GetExtension(file);
                // The age is taken from the UTC last write time. A file written eight days ago is
                // past the seven-day cutoff and may be deleted, while one from three days ago is
                // kept.
                if (File.GetLastWriteTimeUtc(file) >= DateTime.UtcNow.AddDays(-7))
                    continue;
                if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".download", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".pending", StringComparison.OrdinalIgnoreCase)) continue;
                DeleteIfExists(file);
            }
            foreach (var directory in Directory.EnumerateDirectories(updateDir, "security-backup-*", SearchOption.TopDirectoryOnly))
            {
                try { Directory.Delete(directory, true); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// FileShare.None, write-through and Flush(true) make sure the bytes reach the disk before the
    /// caller renames the pending file into place.
    /// </summary>
    private static void WritePendingFile(string path, byte[] data)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(data, 0, data.Length);
        stream.Flush(true);
    }

    /// <summary>
    /// A missing backup with existed set to true also ends in deletion, so the target never keeps
    /// partially replaced content.
    /// </summary>
    private static void RestoreFile(string target, string backup, bool existed)
    {
        if (existed && File.Exists(backup))
            File.Copy(backup, target, true);
        else
            DeleteIfExists(target);
    }

    private static void DeleteIfExists(string path)
    {
        // A failed delete is ignored, so callers cannot rely on the file being gone afterwards.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes, FileOptions.SequentialScan);
        // Returns lowercase hex. Every comparison in this class is case-insensitive, so an
        // uppercase hash in a manifest still matches.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Appends a round-trip timestamp and the full exception text. Its own errors are swallowed so
    /// logging cannot replace the original failure.
    /// </summary>
    private static void WriteUpdaterError(Exception ex)
    {
        try
        {
            var directory = GetUpdateDirectory();
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "self-update.log"),
                DateTimeOffset.Now.ToString("o") + " APPLY_FAILED " + ex + Environment.NewLine);
        }
        catch { }
    }

    private static void ValidateManifest(LauncherReleaseManifest? manifest)
    {
        // A SHA-256 hash as hex is exactly 64 characters, for 32 bytes. The size must be positive
        // and the URL non-blank.
        if (manifest is null || manifest.Size <= 0 || string.IsNullOrWhiteSpace(manifest.Url) ||
            manifest.Sha256.Length != 64 || !IsHex(manifest.Sha256))
        {
            throw new InvalidOperationException("Launcher update manifest is invalid.");
        }
    }

    /// <summary>
    /// Accepts both letter cases. An empty string returns true, but the 64-character length check
    /// in ValidateManifest already excludes it.
    /// </summary>
    private static bool IsHex(string value)
    {
        foreach (var character in value)
        {
            if (!Uri.IsHexDigit(character))
                return false;
        }
        return true;
    }

    private static async Task<byte[]> DownloadSmallAsync(Uri uri, int maxBytes, CancellationToken cancellationToken)
    {
        EnsureSecureTransport(uri);
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The declared Content-Length is rejected first. The real byte count is still enforced
        // while reading, because the header may be missing or wrong. Example: with a 16384 cap,
        // four full 4096-byte reads reach the cap exactly, and any further data throws.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidOperationException("Launcher update metadata is too large.");
        using var remote = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var local = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0)
                break;
            if (local.Length + read > maxBytes)
                throw new InvalidOperationException("Launcher update metadata is too large.");
            await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        return local.ToArray();
    }

    private static async Task DownloadResumableAsync(
        Uri fileUri,
        string targetPath,
        long expectedSize,
        string expectedHash,
        CancellationToken cancellationToken,
        Action<UpdateProgress>? progress = null)
    {
        // reportedMilliseconds starts at -100, so the first chunk is reported immediately.
        var timer = Stopwatch.StartNew();
        var reportedMilliseconds = -100L;
        var partialPath = targetPath + ".download";
        var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // A partial file larger than the expected size cannot be resumed, so it is deleted and the
        // download starts from zero.
        if (existing < 0 || existing > expectedSize) { File.Delete(partialPath); existing = 0; }

        var first = await SendUpdateRequestAsync(fileUri, existing, expectedSize, cancellationToken);
        // A 416 answer to a range request means the partial file no longer fits the server's copy,
        // so it is discarded and the request is sent once more from zero.
        if (first.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && existing > 0)
        {
            first.Dispose();
            File.Delete(partialPath);
            existing = 0;
            first = await SendUpdateRequestAsync(fileUri, 0, expectedSize, cancellationToken);
        }
        using var response = first;
        response.EnsureSuccessStatusCode();
        // Appending happens only for a 206 answer whose Content-Range starts exactly at the local
        // length. A plain 200 carries the whole body, so the file is recreated from zero. A
        // partial exactly as long as expected gets no Range header and is also downloaded again in
        // full.
        var serverResumed = existing > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (serverResumed && response.Content.Headers.ContentRange?.From != existing)
            throw new InvalidOperationException("Launcher update server returned an invalid byte range.");
        if (!serverResumed) existing = 0;

        var received = existing;
        using (var remote = await response.Content.ReadAsStreamAsync(cancellationToken))
        using (var local = new FileStream(partialPath, serverResumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var buffer = new byte[BufferBytes];
            while (true)
            {
                var read = await remote.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (read == 0) break;
                received += read;
                // Stops as soon as the running total would exceed the manifest size, before
                // writing the extra bytes.
                if (received > expectedSize) throw new InvalidOperationException("Launcher update server returned too much data.");
                await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                if (timer.ElapsedMilliseconds - reportedMilliseconds >= 100)
                {
                    reportedMilliseconds = timer.ElapsedMilliseconds;
                    // Speed counts only bytes received in this session, and the elapsed time is
                    // floored at 0.001 s. Example: resumed at 40 MB and at 50 MB after 2 s, the
                    // speed is 5 MB per second.
                    progress?.Invoke(new UpdateProgress(1, 1, "Downloading", received / (double)expectedSize, "RF Omega Protocol Launcher.exe", received, expectedSize, (received - existing) / Math.Max(.001, timer.Elapsed.TotalSeconds)));
                }
            }
            await local.FlushAsync(cancellationToken);
        }
        // A short body leaves the partial file in place, so the next attempt resumes from its
        // length.
        if (received != expectedSize) throw new IOException("Launcher download is incomplete and will resume later.");
        progress?.Invoke(new UpdateProgress(1, 1, "Verifying", 1, "RF Omega Protocol Launcher.exe", received, expectedSize, 0));
        // On a hash mismatch the partial file is deleted so the next try starts over. On success
        // it is renamed to the hash-named staged path.
        if (!(await Sha256FileAsync(partialPath, cancellationToken)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partialPath);
            throw new InvalidOperationException("Launcher update hash mismatch.");
        }
        File.Move(partialPath, targetPath, true);
    }

    private static async Task<HttpResponseMessage> SendUpdateRequestAsync(
        Uri fileUri,
        long existing,
        long expectedSize,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, fileUri);
        // The open-ended range requests bytes from the local length to the end. It is sent only
        // when that length is between zero and the expected size.
        if (existing > 0 && existing < expectedSize)
            request.Headers.Range = new RangeHeaderValue(existing, null);
        // The response is returned undisposed; the caller owns it and disposes it.
        return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private static async Task<bool> IsVerifiedStagedFileAsync(
        string path,
        long expectedSize,
        string expectedHash,
        CancellationToken cancellationToken)
    {
        // Checking the size first avoids hashing files of the wrong length. Such files are left in
        // place but later overwritten by the copy or the download move.
        if (!File.Exists(path) || new FileInfo(path).Length != expectedSize)
            return false;
        if ((await Sha256FileAsync(path, cancellationToken)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            return true;
        // A file of the right size but the wrong hash is deleted so it cannot be reused.
        File.Delete(path);
        return false;
    }

    private static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
    }

    private static void EnsureSecureTransport(Uri uri)
    {
        // HTTPS is allowed for any host, and HTTP only for a loopback host; every other scheme is
        // rejected.
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return;
        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback) return;
        throw new InvalidOperationException("External launcher update servers must use HTTPS.");
    }

    private static void EnsureSameOrigin(Uri manifestUri, Uri fileUri)
    {
        EnsureSecureTransport(fileUri);
        // Only scheme, host and port are compared, so the path may differ. A relative Url such as
        // ../bin/launcher.exe passes, while an absolute Url on another host or port fails.
        if (!manifestUri.Scheme.Equals(fileUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !manifestUri.Host.Equals(fileUri.Host, StringComparison.OrdinalIgnoreCase) ||
            manifestUri.Port != fileUri.Port)
        {
            throw new InvalidOperationException("Launcher binary must use the same origin as its manifest.");
        }
    }
}
