using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Net.NetworkInformation;
using MiniLauncher.Helper;

namespace TalneVel;

public readonly record struct UpdateProgress(
    int FileIndex,
    int FileCount,
    string File,
    double Fraction,
    string Stage,
    long Bytes = 0,
    long Size = 0,
    double BytesPerSecond = 0);

internal sealed class DownloadInterruptedException : IOException
{
    public DownloadInterruptedException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

internal sealed class LauncherFileCache
{
    public int SchemaVersion { get; set; } = 1;
    public Dictionary<string, LauncherFileCacheEntry> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class LauncherFileCacheEntry
{
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public string Sha256 { get; set; } = "";
}
