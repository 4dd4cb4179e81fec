using System.Diagnostics;

namespace TalneVel;

static class LegacyClientDirectory
{
    // The full path; MiniLauncher.ini keeps Windows paths (".\RF_Onlinine_Client\RF_Online.bin"),
    // so a '\' is read as this system's separator.
    internal static string Normalize(string path) =>
        Path.GetFullPath(Path.DirectorySeparatorChar == '\\' ? path : path?.Replace('\\', Path.DirectorySeparatorChar));

    // Mono starts a managed .exe with its runtime by itself, so a start needs only normalized paths.
    internal static void PrepareStart(ProcessStartInfo startInfo)
    {
        startInfo.FileName = Normalize(startInfo.FileName);
        if (!string.IsNullOrWhiteSpace(startInfo.WorkingDirectory))
            startInfo.WorkingDirectory = Normalize(startInfo.WorkingDirectory);
    }
}
