/*
 * Chooses a start mode from the first argument: the self-update window, a console-only headless
 * run, rendering the launcher form to a PNG, or the interactive launcher. Every mode except
 * self-update first builds a core from the resolved install root.
 */
namespace TalneVel;

static class Program
{
    // Starts the launcher window, or one of the modes the launcher hands a start:
    // --apply-self-update TARGET PID, --headless LOGIN PASSWORD [HOST PORT], --preview PNG [--locale RU|EN|ZH] [--mini].
    [STAThread]
    static int Main(string[] args)
    {
        var option = args.Length > 0 ? args[0] : "";
        // Headless runs show no window, so visual style setup is skipped.
        if (option != "--headless")
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
        // Self-update returns before the core is built. A non-numeric PID makes int.Parse throw.
        if (args.Length == 3 && option == "--apply-self-update")
        {
            Application.Run(new LauncherUpdateWindow(args[1], int.Parse(args[2])));
            return Environment.ExitCode;
        }
        var index = Array.IndexOf(args, "--locale");
        // A lowercase "ru" becomes "RU". A trailing --locale with no value gives null.
        var locale = index >= 0 && index + 1 < args.Length ? args[index + 1].ToUpperInvariant() : null;
        var mini = args.Contains("--mini");
        LauncherCore core;
        try
        {
            core = new LauncherCore(X3Install.ResolveStartupRoot(AppDomain.CurrentDomain.BaseDirectory));
        }
        catch (Exception ex)
        {
            // Console modes report to standard error instead of a dialog; every mode exits with 1.
            if (option is "--headless" or "--preview") Console.Error.WriteLine(ex.Message);
            else MessageBox.Show(ex.Message, "RF Omega Protocol · ×3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        if (option == "--headless")
        {
            core.StatusChanged += Console.WriteLine;
            // RunHeadless's result becomes the process exit code.
            return core.RunHeadless(args.Skip(1).ToArray());
        }
        // --preview without a path falls through to the interactive window.
        if (option == "--preview" && args.Length > 1)
        {
            using var form = new X3LauncherForm(core, true, locale, mini);
            form.RenderTo(args[1]);
            return 0;
        }
        Application.Run(new X3LauncherForm(core, false, locale, mini));
        return 0;
    }
}
