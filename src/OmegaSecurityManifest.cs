using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalneVel;

// The client's .omega-security-manifest.json: the X3 release's files, the launcher among them.
sealed class OmegaSecurityManifest
{
    public string Edition { get; set; } = "";
    public string Version { get; set; } = "";
    public List<OmegaSecurityFile> Files { get; set; } = [];
}

sealed class OmegaSecurityFile
{
    public string Path { get; set; } = "";
    public string Category { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

sealed record OmegaSecurityViolation(string Path, string Reason);

sealed record OmegaSecurityVerification(bool Passed, IReadOnlyList<OmegaSecurityViolation> Violations, string ManifestVersion, string ClientRootSha256);

static class OmegaSecurityManifestVerifier
{
    internal const string FileName = ".omega-security-manifest.json";

    internal static bool IsX3Release(OmegaSecurityManifest? manifest) =>
        manifest is { Edition: "x3", Files.Count: > 0 } && !string.IsNullOrWhiteSpace(manifest.Version);

    // Checks every listed file: the launcher entry against launcherExe, the rest under clientDir.
    // ClientRootSha256 is the SHA-256 of the client entries' "path size sha256" lines in ordinal order.
    internal static OmegaSecurityVerification Verify(string clientDir, string launcherExe)
    {
        var violations = new List<OmegaSecurityViolation>();
        OmegaSecurityManifest? manifest = null;
        try
        {
            manifest = JsonSerializer.Deserialize<OmegaSecurityManifest>(
                Utf8JsonPayload.WithoutBom(File.ReadAllBytes(Path.Combine(clientDir, FileName))),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        if (!IsX3Release(manifest))
            return new(false, [new(FileName, manifest is null ? "missing" : "foreign")], "", "");
        var root = new StringBuilder();
        foreach (var file in manifest!.Files.OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            var launcher = file.Category.Equals("launcher", StringComparison.OrdinalIgnoreCase);
            string reason;
            try
            {
                reason = Check(launcher ? launcherExe : LauncherResourceCleanup.SafePath(clientDir, file.Path), file);
            }
            catch (IOException)
            {
                reason = "invalid";
            }
            if (reason.Length > 0) violations.Add(new(file.Path, reason));
            if (!launcher) root.Append(file.Path).Append(' ').Append(file.Size).Append(' ').Append(file.Sha256.ToLowerInvariant()).Append('\n');
        }
        var rootHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToString()))).ToLowerInvariant();
        return new(violations.Count == 0, violations, manifest.Version, rootHash);
    }

    private static string Check(string path, OmegaSecurityFile file)
    {
        if (!File.Exists(path)) return "missing";
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length != file.Size) return "changed";
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase) ? "" : "changed";
    }
}
