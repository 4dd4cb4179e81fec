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
    internal static bool IsX3Release(OmegaSecurityManifest? manifest) { throw new NotImplementedException(); }
    internal static OmegaSecurityVerification Verify(string clientDir, string launcherExe) { throw new NotImplementedException(); }
}
