using System.Text.Json;
using MiniLauncher.Helper;
using TalneVel;

namespace X3;

// The install folder: the marker file .omega-server-x3 marks a root that this launcher owns.
static class X3Install
{
    internal const string MarkerFileName = ".omega-server-x3";
    private const string X3LoginAddress = "203.0.113.10:22101";
    private const string X3ManifestUrl = "https://downloads.game-portal.example/x3/launcher/direct/manifest.json";

    internal static bool IsOwnedRoot(string root) =>
        !string.IsNullOrWhiteSpace(root) && File.Exists(Path.Combine(LegacyClientDirectory.Normalize(root), MarkerFileName));

    internal static string ResolveSelectedRoot(string path) => LauncherInstallState.NormalizeSelectedRoot(path);

    // An owned, empty or new folder gets the marker and becomes the install root; any other is refused.
    internal static void SelectRoot(LauncherCore core, string root)
    {
        root = LegacyClientDirectory.Normalize(root);
        if (!IsOwnedRoot(root) && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new InvalidOperationException("The folder is not empty and does not belong to the X3 launcher: " + root);
        Directory.CreateDirectory(root);
        Mark(root);
        core.UseInstallRoot(root);
    }

    // The launcher's folder when it is owned, else the root above its runtime folder, else the saved owned root.
    internal static string ResolveStartupRoot(string directory)
    {
        if (IsOwnedRoot(directory)) return directory;
        var runtimeRoot = LauncherInstallState.TryResolveRootFromRuntime(directory);
        if (runtimeRoot is not null) return runtimeRoot;
        var saved = LauncherInstallState.ReadInstallRoot();
        return saved is not null && IsOwnedRoot(saved) ? saved : directory;
    }

    // Marks an unmarked root only when it is plainly an X3 client: its MiniLauncher.ini names the X3 login
    // and update endpoints, or its client folder holds an X3 security manifest. Otherwise it does nothing.
    internal static void AdoptLegacyRoot(string directory)
    {
        if (!Directory.Exists(directory) || IsOwnedRoot(directory)) return;
        var clients = new[] { directory, Path.Combine(directory, "RF_Onlinine_Client"), Path.Combine(directory, "Client") };
        if (NamesX3Endpoints(Path.Combine(directory, "MiniLauncher.ini")) || clients.Any(HasX3SecurityManifest))
            Mark(directory);
    }

    private static void Mark(string root)
    {
        var marker = Path.Combine(root, MarkerFileName);
        if (!File.Exists(marker)) File.WriteAllText(marker, "");
    }

    private static bool NamesX3Endpoints(string iniPath)
    {
        if (!File.Exists(iniPath)) return false;
        var ini = new IniDocument(iniPath);
        return ini.Read("Server", "LogginAddress", "") == X3LoginAddress
            && ini.Read("Update", "ManifestUrl", "").Equals(X3ManifestUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasX3SecurityManifest(string clientDir)
    {
        var path = Path.Combine(clientDir, OmegaSecurityManifestVerifier.FileName);
        if (!File.Exists(Path.Combine(clientDir, "RF_Online.bin")) || !File.Exists(path)) return false;
        try
        {
            return OmegaSecurityManifestVerifier.IsX3Release(JsonSerializer.Deserialize<OmegaSecurityManifest>(
                Utf8JsonPayload.WithoutBom(File.ReadAllBytes(path)), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }
}
