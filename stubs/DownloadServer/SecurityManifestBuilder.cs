// Part of the download server's replacement: builds the client's security manifest from the
// client folder's own files and the launcher's .exe, as the release pipeline would.
using System.Security.Cryptography;
using System.Text.Json;

namespace OmegaStubs;

public static class SecurityManifestBuilder
{
    public const string FileName = ".omega-security-manifest.json";

    // Writes clientDir/.omega-security-manifest.json listing every file below clientDir (or those include accepts) and the launcher.
    public static string Write(string clientDir, string launcherExe, string version, Func<string, bool>? include = null)
    {
        var files = Directory.EnumerateFiles(clientDir, "*", SearchOption.AllDirectories)
            .Select(path => Entry(path, Relative(clientDir, path), "client"))
            .Where(entry => entry.Path != FileName && !entry.Path.StartsWith(".launcher-", StringComparison.Ordinal))
            .Where(entry => include?.Invoke(entry.Path) ?? true)
            .Append(Entry(launcherExe, "RF Omega Protocol Launcher.exe", "launcher"))
            .ToList();
        var path = Path.Combine(clientDir, FileName);
        File.WriteAllText(path, JsonSerializer.Serialize(new { Edition = "x3", Version = version, Files = files }));
        return path;
    }

    internal static string Relative(string root, string path) =>
        path.Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');

    internal static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static Entry Entry(string path, string relative, string category) =>
        new(relative, category, new FileInfo(path).Length, Sha256(path));
}

public sealed record Entry(string Path, string Category, long Size, string Sha256);
