using System.Diagnostics;

namespace TalneVel;

static class LegacyClientDirectory
{
    internal static string Normalize(string path) => Path.GetFullPath(path);
    internal static void PrepareStart(ProcessStartInfo startInfo) { }
}
