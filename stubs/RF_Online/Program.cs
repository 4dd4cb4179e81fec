// Stand-in for the game client RF_Online.bin (a host program that can't be had here): copied into a
// client folder as RF_Online.bin, it records what it was started with into RF_Online.started.txt in
// its working directory and keeps running until killed, or for RF_ONLINE_SECONDS seconds when set.
namespace OmegaStubs;

static class Program
{
    internal const string RecordFile = "RF_Online.started.txt";

    static int Main(string[] args)
    {
        var lines = new List<string>
        {
            "pid=" + System.Diagnostics.Process.GetCurrentProcess().Id,
            "cwd=" + Environment.CurrentDirectory
        };
        lines.AddRange(args.Select(arg => "arg=" + arg));
        File.WriteAllLines(Path.Combine(Environment.CurrentDirectory, RecordFile), lines);
        var seconds = int.TryParse(Environment.GetEnvironmentVariable("RF_ONLINE_SECONDS"), out var value) ? value : -1;
        Thread.Sleep(seconds >= 0 ? seconds * 1000 : Timeout.Infinite);
        return 0;
    }
}
