using System.Diagnostics;
using MiniLauncher.Network.Packets;

namespace MiniLauncher.Helper;

public static class ClientRunHelper
{
    public static void WriteTmp(string path, Default_Set defaultSet) { throw new NotImplementedException(); }
    public static Process? RunClient(string clientPath, string workingDir, string token) { throw new NotImplementedException(); }
    public static void ApplyBorderless(Process process) { }
}
