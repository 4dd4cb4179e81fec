// The download server's replacement, as a console program:
//   mono DownloadServer.exe CLIENT_DIR PORT [LAUNCHER_EXE]
// serves CLIENT_DIR on 127.0.0.1:PORT (see DownloadServer.cs), prints its URLs and runs until killed.
namespace OmegaStubs;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length is < 2 or > 3 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: mono DownloadServer.exe CLIENT_DIR PORT [LAUNCHER_EXE]");
            return 2;
        }
        var server = new DownloadServer(args[0], args.Length > 2 ? args[2] : null).Start(port);
        Console.WriteLine("manifest: " + server.ManifestUrl);
        if (args.Length > 2) Console.WriteLine("launcher: " + server.LauncherManifestUrl);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
