namespace TalneVel;

public sealed class LauncherFileCache
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in letter case share one entry.
    /// </summary>
    public Dictionary<string, LauncherFileCacheEntry> Files { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

// Pairs a digest with metadata so recovery can trust only an unchanged file.
public sealed class LauncherFileCacheEntry
{
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public string Sha256 { get; set; } = "";
}
