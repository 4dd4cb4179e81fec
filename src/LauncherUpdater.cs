/*
 * Brings a client directory in line with a signed remote manifest. UpdateAsync downloads the
 * manifest under a size cap and verifies its detached signature unless the host is loopback. It
 * then checks every entry's path, size, hash and origin before touching any file. Base files are
 * checked next, using a JSON cache of size, write time and hash to avoid rehashing files that have
 * not changed. Mismatched files download through a resumable temp file checked by SHA-256.
 * Appearance files then go through LauncherAppearance with the same download routine, followed by
 * cleanup, the cache save and removal of listed stray files.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Net.NetworkInformation;

using System.Text;
using System.Threading;
using MiniLauncher.Helper;

namespace TalneVel;

/// <summary>
/// Holds no instance state; each UpdateAsync call builds its own cache, meter and seen-path set,
/// and only the static HttpClient is shared between runs.
/// </summary>
public sealed class LauncherUpdater
{
    /// <summary>
    /// One static client serves every manifest, signature and file request, so connections are
    /// pooled across updates.
    /// </summary>
    private static readonly HttpClient Http = X3DownloadTransport.CreateClient();
    /// <summary>
    /// Files listed here are rehashed on every run even when their cache entry matches, because
    /// LocalFileMatchesAsync skips the cache when forceRehash is true. Lookup ignores case and
    /// expects forward slashes, matching the normalization applied where it is queried.
    /// </summary>
    private static readonly HashSet<string> CriticalRevalidationPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "Character/Player/Ani/BM2CA.RFS",
        "Character/Player/Ani/BMATA.RFS",
        "Character/Player/Ani/BMCOA.RFS",
        "Character/Player/Ani/BMETA.RFS",
        "Character/Player/Ani/BMGEA.RFS",
        "Character/Player/Ani/BMMEA.RFS",
        "Character/Player/Ani/BMMHA.RFS",
        "Character/Player/Ani/BMMOA.RFS",
        "Character/Player/Ani/BMRAA.RFS",
        "Character/Player/Ani/BMRHA.RFS",
        "Character/Player/Ani/RFSInfo.dat",
        "Chef/Particle.ini"
    };
    /// <summary>
    /// Lives in the client directory root and maps each manifest path to its size, last-write ticks
    /// and hash.
    /// </summary>
    private const string CacheFileName = ".launcher-file-cache.json";
    /// <summary>
    /// 16 MiB, or 16,777,216 bytes, enforced both from Content-Length and while streaming, since
    /// the header can be absent.
    /// </summary>
    private const int MaxManifestBytes = 16 * 1024 * 1024;
    /// <summary>
    /// 16 KiB cap for the detached signature body, enforced the same two ways as the manifest cap.
    /// </summary>
    private const int MaxManifestSignatureBytes = 16 * 1024;
    /// <summary>
    /// A manifest with more entries than this is rejected before any file is examined.
    /// </summary>
    private const int MaxManifestFiles = 100_000;
    /// <summary>
    /// 128 KiB buffer shared by download writes and hashing reads.
    /// </summary>
    private const int CopyBufferBytes = 128 * 1024;

    /// <summary>
    /// Every entry is validated before any download starts, so one bad entry aborts the run before
    /// any file is written. In appearance-only mode the base loop skips every entry, and
    /// obsolete-artifact deletion does not run.
    /// </summary>
    public async Task UpdateAsync(
        string clientDir,
        string manifestUrl,
        Action<UpdateProgress>? progress,
        CancellationToken cancellationToken,
        string interfaceStyle = "omega",
        string graphicsPackage = "enhanced",
        bool appearanceOnly = false)
    {
        Directory.CreateDirectory(clientDir);
        // This first report calls the callback directly, so it bypasses the throttle and the
        // diagnostics recorder used by Report.
        progress?.Invoke(new UpdateProgress(0, 0, "Checking updates", 0, "", 0, 0, 0));

        // Throws for a relative or malformed URL before any network access.
        var manifestUri = new Uri(manifestUrl, UriKind.Absolute);
        // Only HTTPS, or plain HTTP to a loopback host, passes.
        EnsureSecureTransport(manifestUri);
        var manifestBytes = await DownloadManifestAsync(manifestUri, cancellationToken);
        // The payload is passed through Utf8JsonPayload.WithoutBom before parsing, and property
        // names match regardless of case.
        var manifest = JsonSerializer.Deserialize<LauncherManifest>(
            Utf8JsonPayload.WithoutBom(manifestBytes),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A null document, a missing Files list and an empty list are all treated as an
        // unavailable update, not as nothing to do.
        if (manifest?.Files is null || manifest.Files.Count == 0)
            throw new InvalidOperationException("Update manifest is empty or unavailable.");
        if (manifest.Files.Count > MaxManifestFiles)
            throw new InvalidOperationException("Update manifest contains too many files.");
        // Selection receives clientDir along with both style choices; its result feeds the meter,
        // validation and the later ApplyAsync step.
        var appearance = LauncherAppearance.Select(manifest, interfaceStyle, graphicsPackage, clientDir);
        // This filter must stay identical to the skip condition in the download loop, or the
        // meter's totals and the files actually processed diverge. It excludes shared item
        // resources, entries with a Vanilla or Classic variant, preservable textures when the
        // graphics package is "preserve", and every entry in appearance-only mode.
        var baseFiles = manifest.Files
            .Where(f => !appearanceOnly &&
                        !LauncherAppearance.SharedItemResource(f.Path) &&
                        f.Vanilla is null && f.Classic is null &&
                        !(graphicsPackage == "preserve" &&
                          LauncherAppearance.PreservableTexture(f.Path)))
            .ToList();
        // The meter receives both base and appearance entries, so its overall fraction spans both
        // phases.
        var meter = new LauncherUpdateProgress(baseFiles.Concat(appearance));
        int total = baseFiles.Count + appearance.Count;
        int current = 0;
        string cachePath = Path.Combine(clientDir, CacheFileName);
        // A missing or unreadable cache yields an empty one, so the first run hashes every file
        // present.
        var cache = await LoadCacheAsync(cachePath, cancellationToken);
        // Paths are compared after slash normalization and without regard to case, so "A\b.dat"
        // and "a/B.dat" count as duplicates.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Covers every manifest entry, including entries skipped later, so a malformed entry fails
        // the update even in appearance-only mode.
        foreach (var file in manifest.Files)
        {
            ValidateManifestFile(file);
            // file.Url may be relative and is resolved against the manifest URI; the origin check
            // then rejects absolute URLs that point to another scheme, host or port.
            var fileUri = new Uri(manifestUri, file.Url);
            EnsureSameOrigin(manifestUri, fileUri);
            X3DownloadTransport.Validate(fileUri);
            if (!seenPaths.Add(file.Path.Replace('\\', '/')))
                throw new InvalidOperationException("Update manifest contains a duplicate path: " + file.Path);
        }
        // Appearance entries flagged Remove are not downloaded, so they skip the URL and hash
        // checks.
        foreach (var file in appearance)
            if (!file.Remove)
            {
                ValidateManifestFile(file);
                var fileUri = new Uri(manifestUri, file.Url);
                EnsureSameOrigin(manifestUri, fileUri);
                X3DownloadTransport.Validate(fileUri);
            }
        // Shared by every Report call, including the callbacks passed into
        // LauncherAppearance.ApplyAsync.
        long lastProgressTick = 0;
        // Drops reports that arrive within 100 ms of the last one unless force is set. Stage
        // changes, download starts and retries are forced so they always get through. Every report
        // that passes is also recorded by LauncherDownloadDiagnostics.
        void Report(UpdateProgress value, bool force = false)
        {
            long tick = Environment.TickCount64;
            if (!force && tick - lastProgressTick < 100)
                return;
            lastProgressTick = tick;
            LauncherDownloadDiagnostics.Record(value);
            progress?.Invoke(value);
        }
        foreach (var file in manifest.Files)
        {
            // Checked once per file; downloads and hashing also observe the token while they run.
            cancellationToken.ThrowIfCancellationRequested();
            // Mirrors the baseFiles filter above; both must change together.
            if (appearanceOnly || LauncherAppearance.SharedItemResource(file.Path) ||
                file.Vanilla is not null || file.Classic is not null ||
                (graphicsPackage == "preserve" && LauncherAppearance.PreservableTexture(file.Path)))
                continue;
            current++;
            string relativePath = file.Path.Replace('\\', '/');
            // Lookup uses the slash-normalized path, while the cache below is keyed by file.Path
            // exactly as written in the manifest.
            bool forceRehash = CriticalRevalidationPaths.Contains(relativePath);
            // Throws if the path resolves outside clientDir.
            string localPath = ResolveSafeLocalPath(clientDir, file.Path);
            var fileUri = new Uri(manifestUri, file.Url);
            EnsureSameOrigin(manifestUri, fileUri);
            Report(meter.Report(
                file, "Checking", 0, file.Size, false));
            // True when cached metadata or a fresh hash confirms the local copy; a fresh match
            // also refreshes the cache entry.
            if (!await LocalFileMatchesAsync(
                    localPath, file, cache, forceRehash, cancellationToken,
                    (bytes, size) => Report(meter.Report(
                        file, "Checking", bytes, size, false))))
            {
                // Forced so the switch to downloading is not swallowed by the throttle.
                Report(meter.Report(
                    file, "Downloading", 0, file.Size, false),
                    true);
                await DownloadFileAsync(
                    fileUri,
                    localPath,
                    file,
                    cancellationToken,
                    (bytes, size) => Report(meter.Report(
                        file, "Downloading", bytes, size, false)),
                    (bytes, size) => Report(meter.Report(
                        file, "Verifying", bytes, size, false)),
                    retry => Report(meter.Report(file, "Retrying", 0, 0, false), true));
                // Records the file's state after the move, so the next run can match size and
                // write ticks without hashing. The stored hash is the manifest's, which the
                // download attempt already compared against the written bytes.
                var info = new FileInfo(localPath);
                cache.Files[file.Path] = new LauncherFileCacheEntry
                {
                    Size = info.Length,
                    LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                    Sha256 = file.Sha256
                };
            }
            // Marks the file finished at full size, whether it was reused or downloaded.
            Report(meter.Report(
                file, "Checking", file.Size, file.Size, true));
        }
        // Appearance files are written after base files, each to the destination
        // LauncherAppearance chooses, through the same retrying download routine. Stage changes
        // reported from there are pinned at a 0.95 overall fraction.
        await LauncherAppearance.ApplyAsync(
            clientDir,
            appearance,
            async (file, destination) => await DownloadFileAsync(
                new Uri(manifestUri, file.Url),
                destination,
                file,
                cancellationToken,
                (bytes, size) => Report(meter.Report(
                    file, "Downloading", bytes, size, false)),
                (bytes, size) => Report(meter.Report(
                    file, "Verifying", bytes, size, false)),
                retry => Report(meter.Report(file, "Retrying", 0, 0, false), true)),
            cancellationToken,
            (file, stage, bytes, size, finished) => Report(
                meter.Report(file, stage, bytes, size, finished)),
            stage => Report(meter.Phase(stage, 0.95), true));
        Report(meter.Phase("Cleaning", 0.96), true);
        // In appearance-only mode only appearance entries reach cleanup; otherwise base and
        // appearance entries both do.
        LauncherResourceCleanup.AfterUpdate(
            clientDir, appearanceOnly
                ? appearance : baseFiles.Concat(appearance));
        // Saved only after downloads and cleanup finish; an exception earlier leaves the previous
        // cache file untouched.
        await SaveCacheAsync(cachePath, cache, cancellationToken);
        if (!appearanceOnly)
            DeleteObsoleteDevelopmentArtifacts(clientDir);
        Report(meter.Phase("Client updated", 0.97), true);
    }

    /// <summary>
    /// Deletes a fixed list of leftover launcher copies and source files from the client root. The
    /// running executable is skipped, and I/O or access failures are ignored so the update still
    /// completes.
    /// </summary>
    private static void DeleteObsoleteDevelopmentArtifacts(string clientDir)
    {
        var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HeadlessMiniLauncher.cs",
            "HeadlessMiniLauncher11001.cs",
            "RF Omega Protocol Launcher.bootstrap.exe",
            "RF Omega Protocol Launcher.bootstrap-v5.exe",
            "RF Omega Protocol Launcher.full-2.2.4.16.exe",
            "RF Omega Protocol Launcher - Copy.exe",
            "RF Omega Protocol Launcher - копия.exe"
        };
        // Adds 150 names: three naming patterns times indices 1 through 50.
        for (int index = 1; index <= 50; index++)
        {
            relativePaths.Add($"RF Omega Protocol Launcher ({index}).exe");
            relativePaths.Add($"RF Omega Protocol Launcher - Copy ({index}).exe");
            relativePaths.Add($"RF Omega Protocol Launcher - копия ({index}).exe");
        }
        // ProcessPath can be null, in which case no file is excluded as the running executable.
        string? runningExecutable = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(runningExecutable))
            runningExecutable = LegacyClientDirectory.Normalize(runningExecutable);
        foreach (string relativePath in relativePaths)
        {
            // Uses the same containment check as manifest paths; these names contain no
            // separators, so they resolve directly inside clientDir.
            string path = ResolveSafeLocalPath(clientDir, relativePath);
            if (!File.Exists(path) ||
                (runningExecutable is not null &&
                 path.Equals(runningExecutable, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                // Clears a read-only attribute that would otherwise make File.Delete throw
                // UnauthorizedAccessException.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Buffers the whole manifest in memory and checks the signature against the same byte array it
    /// returns for parsing.
    /// </summary>
    private static async Task<byte[]> DownloadManifestAsync(
        Uri manifestUri,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
        // Reads headers only, so the declared length can be checked before the body is
        // transferred.
        using var response = await Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares false here, leaving the streaming check below to
        // enforce the cap.
        if (response.Content.Headers.ContentLength > MaxManifestBytes)
            throw new InvalidOperationException("Update manifest is too large.");
        using var remote = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var local = new MemoryStream();
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            int bytes = await LauncherDownloadRecovery.ReadAsync(remote, buffer, cancellationToken);
            if (bytes == 0)
                break;
            // Example: with 16,750,000 bytes buffered, a 65,536-byte chunk would reach 16,815,536,
            // above 16,777,216, so it throws.
            if (local.Length + bytes > MaxManifestBytes)
                throw new InvalidOperationException("Update manifest is too large.");
            await local.WriteAsync(buffer.AsMemory(0, bytes), cancellationToken);
        }
        byte[] manifestBytes = local.ToArray();
        // Loopback manifests skip signature verification, matching EnsureSecureTransport, which
        // allows plain HTTP only on loopback.
        if (!manifestUri.IsLoopback)
            await VerifyManifestSignatureAsync(
                manifestUri, manifestBytes, cancellationToken);
        return manifestBytes;
    }

    /// <summary>
    /// The signature URL is the manifest's absolute URL with ".sig" appended, so it must share the
    /// manifest's origin.
    /// </summary>
    private static async Task VerifyManifestSignatureAsync(
        Uri manifestUri,
        byte[] manifestBytes,
        CancellationToken cancellationToken)
    {
        var signatureUri = new Uri(
            manifestUri.AbsoluteUri + ".sig", UriKind.Absolute);
        EnsureSameOrigin(manifestUri, signatureUri);
        using var request = new HttpRequestMessage(HttpMethod.Get, signatureUri);
        using var response = await Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaxManifestSignatureBytes)
            throw new InvalidOperationException(
                "Update manifest signature is too large.");
        using var remote = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var local = new MemoryStream();
        byte[] buffer = new byte[4096];
        while (true)
        {
            int bytes = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (bytes == 0)
                break;
            if (local.Length + bytes > MaxManifestSignatureBytes)
                throw new InvalidOperationException(
                    "Update manifest signature is too large.");
            await local.WriteAsync(buffer.AsMemory(0, bytes), cancellationToken);
        }
        // The body is decoded as ASCII text and verified against the raw manifest bytes; a false
        // result aborts the update.
        string signature = Encoding.ASCII.GetString(local.ToArray());
        if (!LauncherManifestTrust.Verify(manifestBytes, signature))
            throw new InvalidOperationException(
                "Update manifest signature is invalid.");
    }

    /// <summary>
    /// Runs a single download attempt under LauncherDownloadRecovery.RunAsync, which reports
    /// retries through the optional retry callback.
    /// </summary>
    private static async Task DownloadFileAsync(
        Uri fileUri,
        string localPath,
        LauncherManifestFile file,
        CancellationToken cancellationToken,
        Action<long, long>? downloadProgress,
        Action<long, long>? verifyProgress,
        Action<int>? retry = null)
    {
        await LauncherDownloadRecovery.RunAsync(
            () => DownloadFileAttemptAsync(
                fileUri, localPath, file, cancellationToken, downloadProgress,
                verifyProgress),
            retry, cancellationToken);
    }

    /// <summary>
    /// Writes to localPath plus ".download" and moves it over localPath only after length and
    /// SHA-256 match the manifest, so a partial download never replaces the existing file. Example:
    /// a 10,000-byte file with 4,000 bytes already in the temp sends a Range request from 4000. A
    /// 206 whose range starts at 4000 is appended, counting from 4,000 to 10,000.
    /// </summary>
    private static async Task DownloadFileAttemptAsync(
        Uri fileUri,
        string localPath,
        LauncherManifestFile file,
        CancellationToken cancellationToken,
        Action<long, long>? downloadProgress,
        Action<long, long>? verifyProgress)
    {
        string? directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        string tempPath = localPath + ".download";
        long existingLength = File.Exists(tempPath)
            ? new FileInfo(tempPath).Length : 0;
        // A temp longer than the expected size cannot be a prefix of the file, so it is discarded.
        if (existingLength < 0 || existingLength > file.Size)
        {
            File.Delete(tempPath);
            existingLength = 0;
        }
        var response = await SendFileRequestAsync(
            fileUri, existingLength, file.Size, cancellationToken);
        // A 416 means the server refuses the requested offset, so the temp is dropped and the
        // whole file is requested again.
        if (response.StatusCode ==
                System.Net.HttpStatusCode.RequestedRangeNotSatisfiable &&
            existingLength > 0)
        {
            response.Dispose();
            File.Delete(tempPath);
            existingLength = 0;
            response = await SendFileRequestAsync(
                fileUri, 0, file.Size, cancellationToken);
        }
        using (response)
        {
            response.EnsureSuccessStatusCode();
            // Resumes only when the server honored the range with 206; a 200 response overwrites
            // the temp from the start.
            bool resume = existingLength > 0 &&
                          response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // A 206 starting at any other offset would splice the wrong bytes onto the temp.
            if (resume &&
                response.Content.Headers.ContentRange?.From != existingLength)
                throw new InvalidOperationException(
                    "Update server returned an invalid byte range for " + file.Path);
            if (!resume)
                existingLength = 0;

            long downloaded = existingLength;
            downloadProgress?.Invoke(downloaded, file.Size);
            using (var remote = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                var fileOptions = FileOptions.SequentialScan | FileOptions.Asynchronous;
                using var local = new FileStream(
                    tempPath, resume ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None,
                    CopyBufferBytes, fileOptions);
                byte[] buffer = new byte[CopyBufferBytes];
                while (true)
                {
                    int bytes = await LauncherDownloadRecovery.ReadAsync(remote, buffer, cancellationToken);
                    if (bytes == 0)
                        break;
                    downloaded += bytes;
                    // Throws before the chunk that would exceed the expected size is written.
                    if (downloaded > file.Size)
                        throw new InvalidOperationException(
                            "Update server returned too much data for " + file.Path);
                    await local.WriteAsync(buffer.AsMemory(0, bytes), cancellationToken);
                    downloadProgress?.Invoke(downloaded, file.Size);
                }
                await local.FlushAsync(cancellationToken);
            }
            // A short body keeps the temp file, so a later attempt can resume from its length.
            if (downloaded != file.Size)
                throw new DownloadInterruptedException(
                    "Download is incomplete and will resume on the next attempt: " + file.Path);

            verifyProgress?.Invoke(0, file.Size);
            string downloadedHash = await Sha256FileAsync(
                tempPath, cancellationToken, verifyProgress);
            // On a mismatch the temp is deleted, so the next attempt starts from zero rather than
            // resuming corrupt bytes.
            if (!downloadedHash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                throw new InvalidOperationException(
                    "Downloaded file hash mismatch: " + file.Path);
            }
            // Clears read-only on the target, which would otherwise block the overwriting move.
            if (File.Exists(localPath))
                File.SetAttributes(localPath, FileAttributes.Normal);
            File.Move(tempPath, localPath, overwrite: true);
        }
    }

    /// <summary>
    /// Adds an open-ended Range only when existingLength is strictly between 0 and the expected
    /// size. A temp already at full size gets a plain request, and the 200 reply overwrites it. The
    /// caller owns and disposes the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> SendFileRequestAsync(
        Uri fileUri,
        long existingLength,
        long expectedSize,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, fileUri);
        if (existingLength > 0 && existingLength < expectedSize)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(
                existingLength, null);
        return await Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    /// <summary>
    /// Size 0 is accepted; negative sizes, blank URLs and hashes that are not 64 hex characters are
    /// rejected.
    /// </summary>
    private static void ValidateManifestFile(LauncherManifestFile file)
    {
        if (!IsSafeRelativePath(file.Path))
            throw new InvalidOperationException("Update manifest contains an invalid path: " + file.Path);
        if (file.Size < 0 ||
            string.IsNullOrWhiteSpace(file.Url) ||
            !IsSha256(file.Sha256))
            throw new InvalidOperationException("Update manifest contains invalid metadata for: " + file.Path);
    }

    /// <summary>
    /// Accepts upper- or lowercase hex; every hash comparison in this class ignores case.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static void EnsureSecureTransport(Uri uri)
    {
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return;
        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            uri.IsLoopback)
            return;
        throw new InvalidOperationException("External update servers must use HTTPS.");
    }

    /// <summary>
    /// Validates the file URI's transport first, then requires the same scheme, host and port.
    /// Uri.Port reports the scheme default when no port is written, so an explicit :443 on https
    /// equals an omitted port.
    /// </summary>
    private static void EnsureSameOrigin(Uri manifestUri, Uri fileUri)
    {
        EnsureSecureTransport(fileUri);
        if (!manifestUri.Scheme.Equals(fileUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !manifestUri.Host.Equals(fileUri.Host, StringComparison.OrdinalIgnoreCase) ||
            manifestUri.Port != fileUri.Port)
            throw new InvalidOperationException("Update files must use the same origin as the manifest.");
    }

    /// <summary>
    /// The root always ends in one separator, so the prefix test cannot accept a sibling such as
    /// "client2" for "client". Path.GetFullPath collapses any ".." before the containment test.
    /// </summary>
    private static string ResolveSafeLocalPath(string clientDir, string relativePath)
    {
        string root = Path.GetFullPath(clientDir).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string combined = Path.GetFullPath(Path.Combine(
            root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Update path escapes the client directory: " + relativePath);
        return combined;
    }

    /// <summary>
    /// Cheap checks come first: a missing file or a wrong length fails without hashing. A cache
    /// entry with the same size, write ticks and hash passes without hashing unless forceRehash is
    /// set. Each early exit reports full progress so the meter moves past the file.
    /// </summary>
    private static async Task<bool> LocalFileMatchesAsync(
        string localPath,
        LauncherManifestFile file,
        LauncherFileCache cache,
        bool forceRehash,
        CancellationToken cancellationToken,
        Action<long, long>? hashProgress)
    {
        if (!File.Exists(localPath))
        {
            hashProgress?.Invoke(file.Size, file.Size);
            return false;
        }

        var info = new FileInfo(localPath);
        if (info.Length != file.Size)
        {
            hashProgress?.Invoke(file.Size, file.Size);
            return false;
        }

        long writeTicks = info.LastWriteTimeUtc.Ticks;
        if (!forceRehash &&
            cache.Files.TryGetValue(file.Path, out var cached) &&
            cached.Size == file.Size &&
            cached.LastWriteUtcTicks == writeTicks &&
            cached.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            hashProgress?.Invoke(file.Size, file.Size);
            return true;
        }

        string localHash = await Sha256FileAsync(localPath, cancellationToken, hashProgress);
        bool matches = localHash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
        if (matches)
        {
            cache.Files[file.Path] = new LauncherFileCacheEntry
            {
                Size = info.Length,
                LastWriteUtcTicks = writeTicks,
                Sha256 = localHash
            };
        }
        return matches;
    }

    /// <summary>
    /// Streams the file in 128 KiB chunks through incremental SHA-256 and returns lowercase hex,
    /// the form stored in the cache.
    /// </summary>
    private static async Task<string> Sha256FileAsync(
        string path,
        CancellationToken cancellationToken,
        Action<long, long>? progress)
    {
        var fileOptions = FileOptions.SequentialScan | FileOptions.Asynchronous;
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            CopyBufferBytes, fileOptions);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[CopyBufferBytes];
        long total = stream.Length, processed = 0;
        progress?.Invoke(0, total);
        while (true)
        {
            int bytes = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (bytes == 0)
                break;
            hash.AppendData(buffer, 0, bytes);
            processed += bytes;
            progress?.Invoke(processed, total);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Backslashes become slashes before segment checks. Example: "a//b" and "a/" fail on their
    /// empty segment, and "C:x" fails on the colon.
    /// </summary>
    private static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0') || Path.IsPathRooted(path))
            return false;

        string normalized = path.Replace('\\', '/');
        if (normalized.StartsWith('/') ||
            normalized.Contains(':') ||
            normalized.Contains("../", StringComparison.Ordinal) ||
            normalized.EndsWith("/..", StringComparison.Ordinal))
            return false;

        foreach (var segment in normalized.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
                return false;
        }
        return true;
    }

    /// <summary>
    /// Any failure, including corrupt JSON and cancellation, yields an empty cache, which only
    /// costs rehashing.
    /// </summary>
    private static async Task<LauncherFileCache> LoadCacheAsync(string cachePath, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(cachePath))
                return new LauncherFileCache();

            using var stream = File.OpenRead(cachePath);
            return await JsonSerializer.DeserializeAsync<LauncherFileCache>(stream, cancellationToken: cancellationToken)
                   ?? new LauncherFileCache();
        }
        catch
        {
            return new LauncherFileCache();
        }
    }

    /// <summary>
    /// File.Create truncates the existing cache before the new contents are written.
    /// </summary>
    private static async Task SaveCacheAsync(string cachePath, LauncherFileCache cache, CancellationToken cancellationToken)
    {
        try
        {
            string? directory = Path.GetDirectoryName(cachePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            using var stream = File.Create(cachePath);
            await JsonSerializer.SerializeAsync(stream, cache, cancellationToken: cancellationToken);
        }
        catch
        {
            // The update is still valid even if cache persistence fails.
        }
    }
}
