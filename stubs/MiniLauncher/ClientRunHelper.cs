// Replacement for the MiniLauncher library's game start helper (outside code that can't be had here):
// writes the session file the game reads, starts the game and styles its window.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MiniLauncher.Network.Packets;

namespace MiniLauncher.Helper;

public static class ClientRunHelper
{
    public const int DefaultSetSize = 55;

    // DefaultSet.tmp, 55 bytes, little-endian: account serial (4), world master key (4 x 4),
    // account id (13, ASCII, zero-padded), world index (1), world IPv4 (4), world port (2), nation code (15).
    public static void WriteTmp(string path, Default_Set defaultSet)
    {
        using var buffer = new MemoryStream(DefaultSetSize);
        using (var writer = new BinaryWriter(buffer, Encoding.ASCII, true))
        {
            writer.Write(defaultSet.account_serial);
            for (var i = 0; i < 4; i++)
                writer.Write(i < defaultSet.world_master_key.Length ? defaultSet.world_master_key[i] : 0u);
            writer.Write(Fixed(defaultSet.account_id, 13));
            writer.Write((byte)defaultSet.world_index);
            var address = defaultSet.world_address.Split(':');
            writer.Write(IPAddress.TryParse(address[0], out var ip) && ip.GetAddressBytes().Length == 4 ? ip.GetAddressBytes() : new byte[4]);
            writer.Write(address.Length > 1 && ushort.TryParse(address[1], out var worldPort) ? worldPort : (ushort)0);
            writer.Write(Fixed(MiniLauncherConfig.NationCode, 15));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, buffer.ToArray());
    }

    // Starts the game with the runtime login token as its command line; null when it can't start.
    public static Process? RunClient(string clientPath, string workingDir, string token)
    {
        if (!File.Exists(clientPath)) return null;
        try
        {
            return Process.Start(new ProcessStartInfo(clientPath, token) { WorkingDirectory = workingDir, UseShellExecute = false });
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    // Windows only: strips the game window's frame and fits it to the primary screen.
    public static void ApplyBorderless(Process process)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try
        {
            process.WaitForInputIdle(10000);
            process.Refresh();
        }
        catch (InvalidOperationException)
        {
        }
        var window = process.MainWindowHandle;
        if (window == IntPtr.Zero) return;
        SetWindowLong(window, GwlStyle, GetWindowLong(window, GwlStyle) & ~(WsCaption | WsThickFrame));
        var bounds = Screen.PrimaryScreen.Bounds;
        SetWindowPos(window, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoZOrder | SwpFrameChanged);
    }

    private static byte[] Fixed(string value, int size)
    {
        var bytes = new byte[size];
        Encoding.ASCII.GetBytes(value, 0, Math.Min(value.Length, size - 1), bytes, 0);
        return bytes;
    }

    private const int GwlStyle = -16;
    private const int WsCaption = 0x00C00000;
    private const int WsThickFrame = 0x00040000;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpFrameChanged = 0x0020;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
