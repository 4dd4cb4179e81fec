/*
 * Chooses, installs and rolls back interface sprites and graphics textures as whole files listed
 * in a launcher manifest. Select turns a manifest and two choices into the list of files to
 * install, picking each entry's base file or its Vanilla or Classic variant. ApplyAsync checks
 * that list against the client folder, downloads and verifies only the files that differ, backs up
 * what they replace, then writes a journal before touching the client. Recover replays that
 * journal after a failure or an interrupted run. IsGameRunning gates every step that writes to the
 * client folder.
 */
namespace TalneVel;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using MiniLauncher.Helper;
using X3;

/// <summary>Interface appearance: interface sprite and graphics texture resources with
/// one-click switching, verification, backup and rollback.</summary>
internal static class LauncherAppearance
{
    /// <summary>
    /// Exact, case-sensitive matches. These two entries are handled as plain files even though they
    /// carry no variants.
    /// </summary>
    internal static bool SharedItemResource(string path) =>
        path == "DataTable/Item.edf" || path == "SpriteImage/common/item.spr";
    /// <summary>
    /// Prefixes are case-sensitive and the extension check is not. Any path containing "cashshop"
    /// anywhere, in any case, is excluded.
    /// </summary>
    private static bool UiPath(string path) =>
        (path.StartsWith("SpriteImage/ru-ru/", StringComparison.Ordinal) ||
        path.StartsWith("SpriteImage/en-gb/", StringComparison.Ordinal))
        && path.EndsWith(".spr", StringComparison.OrdinalIgnoreCase)
        && !path.Contains("cashshop", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts the two named ini files, Map textures, Effect dds files, and texture files under a
    /// /Tex/ folder of Character or Item.
    /// </summary>
    private static bool GraphicsPath(string path) =>
        path is "ReShade.ini" or "Omega_Modern.ini"
        || (path.StartsWith("Map/", StringComparison.Ordinal)
            && (path.EndsWith(".r3t", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)))
        || (path.StartsWith("Effect/", StringComparison.Ordinal)
            && path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
        || ((path.StartsWith("Character/", StringComparison.Ordinal)
            || path.StartsWith("Item/", StringComparison.Ordinal))
            && path.Contains("/Tex/", StringComparison.OrdinalIgnoreCase)
            && (path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".rfs", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".rft", StringComparison.OrdinalIgnoreCase)));
    /// <summary>True only for optional texture/sprite resources that may be
    /// preserved independently despite being normal manifest files.</summary>
    internal static bool PreservableTexture(string path) =>
        GraphicsPath(path) && path != "ReShade.ini" && path != "Omega_Modern.ini";

    private static void SafePath(string path)
    {
        // Rejects backslashes, drive colons, empty segments (for example "Map//a.dds" or a leading
        // slash), dot segments, and any path outside the three resource categories.
        if (path.Contains('\\') || path.Contains(':') ||
            path.Split('/').Any(p => p.Length == 0 || p is "." or "..") ||
            (!UiPath(path) && !GraphicsPath(path) && !SharedItemResource(path)))
            throw new InvalidOperationException("Invalid appearance resource path.");
    }

    /// <summary>
    /// The root is only read when graphics is "preserve", to skip textures that already exist
    /// locally. Manifest entries outside the appearance categories are left out of the result.
    /// </summary>
    internal static List<LauncherManifestFile> Select(LauncherManifest manifest, string ui, string graphics, string? root = null)
    {
        if (ui is not ("omega" or "standard")) throw new InvalidOperationException("Unknown interface selection.");
        if (graphics is not ("enhanced" or "classic" or "preserve")) throw new InvalidOperationException("Unknown graphics selection.");
        List<LauncherManifestFile> files = [];
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (LauncherManifestFile file in manifest.Files)
        {
            bool preserve = graphics == "preserve" && PreservableTexture(file.Path);
            if (preserve && root == null) throw new InvalidOperationException("Client folder is required to preserve graphics.");
            // An entry with no variants is only returned if it is a shared item resource, or if it
            // is a preservable texture that is missing locally.
            if (file.Vanilla == null && file.Classic == null)
            {
                if (SharedItemResource(file.Path))
                {
                    SafePath(file.Path);
                    if (file.Remove || !paths.Add(file.Path)) throw new InvalidOperationException("Invalid shared item resource.");
                    files.Add(file);
                    continue;
                }
                if (preserve)
                {
                    SafePath(file.Path);
                    // A preserved base texture that is missing is still installed, so the client
                    // ends up with the file.
                    if (!File.Exists(ResourcePath(root!, file.Path))) files.Add(file);
                }
                continue;
            }
            SafePath(file.Path);
            // Each entry may carry a Vanilla variant or a Classic variant, not both. Vanilla is
            // only valid on UI paths and Classic only on graphics paths.
            if (file.Vanilla != null && file.Classic != null) throw new InvalidOperationException("Overlapping appearance variants.");
            LauncherManifestFile variant = file.Vanilla ?? file.Classic!;
            // The variant must name the same path and must not nest further variants. Otherwise
            // the file swapped in would not be the one that gets checked.
            if (variant.Path != file.Path || variant.Vanilla != null || variant.Classic != null ||
                (file.Vanilla != null && !UiPath(file.Path)) || (file.Classic != null && !GraphicsPath(file.Path)))
                throw new InvalidOperationException("Invalid appearance variant.");
            if (!paths.Add(file.Path)) throw new InvalidOperationException("Duplicate appearance resource.");
            // "preserve" counts as non-enhanced. For example, a missing Map/a.dds with a Classic
            // variant under "preserve" installs the classic file.
            bool selected = file.Vanilla != null ? ui == "standard" : graphics != "enhanced";
            if (preserve && File.Exists(ResourcePath(root!, file.Path))) continue;
            files.Add(selected ? variant : file);
        }
        // These checks run after the whole manifest has been validated. Picking a package that has
        // no variants at all fails here instead of silently installing the base files.
        if (ui == "standard" && !manifest.Files.Any(f => f.Vanilla != null))
            throw new InvalidOperationException("Standard interface package is not available yet.");
        if (graphics == "classic" && !manifest.Files.Any(f => f.Classic != null))
            throw new InvalidOperationException("Classic graphics package is not available yet.");
        return files;
    }
    /// <summary>True when any client binary is executing from the selected folder.</summary>
    internal static bool IsGameRunning(string clientDir)
    {
        // The trailing separator stops a folder such as "C:\Game" from matching executables under
        // "C:\Games\".
        string root = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    bool known = process.ProcessName.Equals("RF_Online", StringComparison.OrdinalIgnoreCase) ||
                        process.ProcessName.Equals("RF_Online.bin", StringComparison.OrdinalIgnoreCase);
                    string? path;
                    // If the image path of a known client name cannot be read, the client is
                    // assumed to be running rather than ignored.
                    try { path = process.ImagePath() is { Length: > 0 } image ? LegacyClientDirectory.Normalize(image) : ""; }
                    catch (System.ComponentModel.Win32Exception) when (known)
                    {
                        /* Elevated clients can exist without an inspectable executable path. */
                        return true;
                    }
                    // A known client with no readable path is treated as running anywhere.
                    if (known && (path.Length == 0 || path.StartsWith(root, StringComparison.OrdinalIgnoreCase))) return true;
                    // Any .bin executable under the folder counts as well, whatever its process
                    // name.
                    if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                            path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    /* Process path may be unavailable for some system processes. */
                }
                catch (InvalidOperationException)
                {
                    /* Process may have exited while it was being inspected. */
                }
            }
        }
        return false;
    }
    private static void RequireClosed(string root)
    {
        // Used before each stage that writes to the client folder, so the running client's files
        // are not replaced underneath it.
        if (IsGameRunning(root)) throw new InvalidOperationException(X3Text.Get("closeGame", X3Preferences.Load(null).Language));
    }
    private static bool Matches(string root, LauncherManifestFile file, Action<long, long>? progress = null)
    {
        string candidate = ResourcePath(root, file.Path);
        // For a removal entry, a match means the file is already absent.
        if (file.Remove) return !File.Exists(candidate);
        // The size check avoids hashing files that cannot match.
        if (!File.Exists(candidate) || new FileInfo(candidate).Length != file.Size) return false;
        using FileStream stream = File.OpenRead(candidate);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[128 * 1024];
        long done = 0;
        int read;
        // Hashes in 128 KiB chunks. Progress receives the cumulative bytes read and the manifest
        // size, and the progress callback can throw to cancel mid-file.
        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Invoke(done, file.Size);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Resolves a manifest path under <paramref name="root"/> and rejects symbolic-linked parents.</summary>
    private static string ResourcePath(string root, string relative)
    {
        // Every existing entry from the file itself up to the drive root is checked for a reparse
        // point. The loop ends when GetDirectoryName returns null at the root.
        SafePath(relative);
        string candidate = Path.GetFullPath(Path.Combine(root, relative));
        for (string? path = candidate; path != null; path = Path.GetDirectoryName(path))
        {
            if ((File.Exists(path) || Directory.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Appearance resources cannot be symbolic links.");
        }
        return candidate;
    }

    private static void Recover(string root, string transaction)
    {
        string journal = Path.Combine(transaction, "journal.json");
        if (!File.Exists(journal)) return;
        // A journal that deserializes to null is treated as corrupt and aborts recovery, leaving
        // the journal in place.
        List<SavedFile> saved = JsonSerializer.Deserialize<List<SavedFile>>(File.ReadAllText(journal))
            ?? throw new IOException("Invalid appearance recovery journal.");
        foreach (SavedFile file in saved)
        {
            SafePath(file.Path);
            string destination = ResourcePath(root, file.Path);
            // Files that existed are restored from the backup copies. Files that the install
            // created are deleted.
            if (file.Existed)
                File.Copy(ResourcePath(Path.Combine(transaction, "backup"), file.Path), destination, true);
            else if (File.Exists(destination)) File.Delete(destination);
        }
        // The journal is deleted only after every entry is restored, so an interrupted recovery
        // can simply run again.
        File.Delete(journal);
    }
    private static void CleanTransaction(string root, string transaction)
    {
        string expected = Path.GetFullPath(Path.Combine(root, ".omega-appearance-transaction"));
        // Only the fixed transaction folder directly under the root may be deleted recursively.
        if (Path.GetFullPath(transaction) != expected || !expected.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid appearance transaction directory.");
        if (Directory.Exists(transaction))
        {
            // Refuses to delete through a link, which could remove files outside the client
            // folder.
            if ((File.GetAttributes(transaction) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Invalid transaction directory.");
            Directory.Delete(transaction, true);
        }
    }
    /// <summary>Installs or switches the selected package as whole files under one
    /// durable transaction: every download, hash and backup completes before the
    /// first write; installed files are verified; a failure rolls everything back.</summary>
    internal static Task ApplyAsync(string root, List<LauncherManifestFile> files,
        Func<LauncherManifestFile, string, Task> download, CancellationToken token,
        Action<LauncherManifestFile, string, long, long, bool>? progress = null, Action<string>? phase = null) =>
        Task.Run(() => ApplyCoreAsync(root, files, download, token, progress, phase), token);
    private static async Task ApplyCoreAsync(string root, List<LauncherManifestFile> files,
        Func<LauncherManifestFile, string, Task> download, CancellationToken token,
        Action<LauncherManifestFile, string, long, long, bool>? progress, Action<string>? phase)
    {
        string transaction = Path.Combine(root, ".omega-appearance-transaction");
        // A leftover journal means an earlier install stopped between writing the journal and
        // committing. It is rolled back before anything is compared.
        if (File.Exists(Path.Combine(transaction, "journal.json")))
        {
            RequireClosed(root);
            Recover(root, transaction);
        }
        List<LauncherManifestFile> changed = [];
        foreach (LauncherManifestFile file in files)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(file, "Checking", 0, file.Size, false);
            // Only files whose size or hash differ go on to download. Files that already match are
            // reported complete.
            if (!Matches(root, file, (bytes, size) => { token.ThrowIfCancellationRequested(); progress?.Invoke(file, "Checking", bytes, size, false); }))
                changed.Add(file);
            else
                progress?.Invoke(file, "Checking", file.Size, file.Size, true);
        }
        // When nothing differs, any stale transaction folder is still removed and the cleanup step
        // still runs.
        if (changed.Count == 0)
        {
            CleanTransaction(root, transaction);
            LauncherResourceCleanup.AfterUpdate(root, files);
            return;
        }
        RequireClosed(root);
        CleanTransaction(root, transaction);
        // The folder starts empty after the cleanup above. As a result, backup copies made without
        // overwrite do not collide with earlier runs.
        Directory.CreateDirectory(transaction);
        try
        {
            foreach (LauncherManifestFile file in changed)
            {
                token.ThrowIfCancellationRequested();
                SafePath(file.Path);
                // Removals need no download. They are handled in the install loop.
                if (file.Remove) continue;
                string incoming = Path.Combine(transaction, "incoming", file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(incoming)!);
                await download(file, incoming);
                // Downloads are verified with the same size and hash rules, treating the incoming
                // folder as the root.
                if (!Matches(Path.Combine(transaction, "incoming"), file, null))
                    throw new IOException("Appearance resource verification failed: " + file.Path);
            }
            token.ThrowIfCancellationRequested();
            // Checked again because downloads can take long enough for the client to be started.
            RequireClosed(root);
            phase?.Invoke("Installing");
            List<SavedFile> saved = [];
            foreach (LauncherManifestFile file in changed)
            {
                string destination = ResourcePath(root, file.Path);
                bool existed = File.Exists(destination);
                // Backups are taken for every changed file before any client file is replaced.
                if (existed)
                {
                    string target = Path.Combine(transaction, "backup", file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(destination, target);
                }
                saved.Add(new SavedFile { Path = file.Path, Existed = existed });
            }
            string journal = Path.Combine(transaction, "journal.json");
            // CreateNew fails if a journal already exists. Flush(true) pushes the journal to disk
            // before the first client file changes, so a crash after this point can be recovered.
            using (FileStream stream = new(journal, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, saved);
                stream.Flush(true);
            }

            // The token is not checked from here on, so once installing starts, this loop runs to
            // completion or fails.
            foreach (LauncherManifestFile file in changed)
            {
                string destination = ResourcePath(root, file.Path);
                if (file.Remove)
                {
                    if (File.Exists(destination)) File.Delete(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(Path.Combine(transaction, "incoming", file.Path), destination, true);
            }
            // Deleting the journal after this check is the commit point.
            if (changed.Any(file => !Matches(root, file, null))) throw new IOException("Installed appearance verification failed.");
            File.Delete(journal);
        }
        catch
        {
            // Before the journal exists, Recover returns immediately and no client file has been
            // touched yet.
            Recover(root, transaction);
            throw;
        }
        finally
        {
            // If recovery itself failed, the journal remains and the folder is kept, so the next
            // run can recover.
            if (!File.Exists(Path.Combine(transaction, "journal.json")))
                CleanTransaction(root, transaction);
        }
        LauncherResourceCleanup.AfterUpdate(root, files);
    }

    /// <summary>
    /// One journal entry. Existed false means the install created the file and rollback deletes it.
    /// </summary>
    private sealed class SavedFile { public string Path { get; set; } = ""; public bool Existed { get; set; } }
}
