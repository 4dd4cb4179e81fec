using System.Formats.Asn1;
using System.Security.Cryptography;

namespace TalneVel;

// Members the launcher calls that net48 under Mono lacks or answers differently.
static class Net48Compat
{
    extension(Environment)
    {
        // The launcher's own .exe, as on Windows; the polyfilled value names the mono runtime.
        public static string? ProcessPath => typeof(LauncherCore).Assembly.Location;
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(FolderBrowserDialog dialog)
    {
        // The dialog's title is not settable on net48; the description is shown in it.
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    // Imports a SubjectPublicKeyInfo PEM holding an RSA key.
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        var body = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
        var info = new AsnReader(Convert.FromBase64String(body), AsnEncodingRules.DER).ReadSequence();
        info.ReadSequence();
        var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = key.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
            Exponent = key.ReadIntegerBytes().ToArray()
        });
    }

    // libgdiplus fails a narrow gradient fill on an X11 window (and a window whose first paint fails is never
    // shown): under Mono the progress fill takes the gradient's first colour.
    internal static void FillGradientPath(this Graphics graphics, System.Drawing.Drawing2D.LinearGradientBrush brush, System.Drawing.Drawing2D.GraphicsPath path)
    {
        if (Type.GetType("Mono.Runtime") is null)
        {
            graphics.FillPath(brush, path);
            return;
        }
        using var solid = new SolidBrush(brush.LinearColors[0]);
        graphics.FillPath(solid, path);
    }

    // Process.MainModule names the mono runtime for a managed program Mono runs (the game stand-in, the
    // launcher); its image, as Windows names it, is then the first non-option argument of its command line.
    internal static string ImagePath(this System.Diagnostics.Process process)
    {
        var path = process.MainModule?.FileName ?? "";
        var commandLine = $"/proc/{process.Id}/cmdline";
        if (!Path.GetFileName(path).StartsWith("mono", StringComparison.Ordinal) || !File.Exists(commandLine)) return path;
        return File.ReadAllText(commandLine).Split('\0').Skip(1).FirstOrDefault(arg => arg.Length > 0 && !arg.StartsWith("-")) ?? path;
    }

    // Under Mono, WaitForExit(int) on a process that is not this one's child returns false at once; HasExited answers.
    internal static bool WaitForExitPolled(this System.Diagnostics.Process process, int milliseconds)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (!process.HasExited)
        {
            if (timer.ElapsedMilliseconds >= milliseconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    // Mono's DrawToBitmap leaves out child controls: draw them, bottom of the z-order first, as .NET does.
    internal static void DrawChildrenTo(this Control parent, Bitmap target, Point at = default)
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        for (var i = parent.Controls.Count - 1; i >= 0; i--)
        {
            var child = parent.Controls[i];
            if (child is ScrollBar || child.Width < 1 || child.Height < 1) continue;
            var origin = new Point(at.X + child.Left, at.Y + child.Top);
            using (var own = new Bitmap(child.Width, child.Height))
            using (var graphics = Graphics.FromImage(target))
            {
                child.DrawToBitmap(own, new Rectangle(0, 0, child.Width, child.Height));
                graphics.DrawImage(own, origin);
            }
            child.DrawChildrenTo(target, origin);
        }
    }

    // Control.DeviceDpi compiles against net48 but is missing from Mono at run time.
    internal static int Dpi(this Control control)
    {
        using var graphics = control.CreateGraphics();
        return (int)graphics.DpiX;
    }
}
