using TalneVel;

namespace X3;

static class X3Install
{
    internal static bool IsOwnedRoot(string root) { throw new NotImplementedException(); }
    internal static string ResolveSelectedRoot(string path) { throw new NotImplementedException(); }
    internal static void SelectRoot(LauncherCore core, string root) { throw new NotImplementedException(); }
    internal static string ResolveStartupRoot(string directory) => directory;
    internal static void AdoptLegacyRoot(string directory) { }
}
