// Stand-in for the game's login server (a server that can't be had here), from the console:
//   mono LoginServer.exe PORT [--closed] LOGIN:PASSWORD[:STATE] ...
// STATE: banned | ingame | rejected=CODE | noattest (the attestation port refuses this login).
// --closed answers every login with "server closed". Listens on 127.0.0.1:PORT and PORT+1 until killed.
namespace OmegaStubs;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: LoginServer.exe PORT [--closed] LOGIN:PASSWORD[:banned|ingame|rejected=CODE|noattest] ...");
            return 2;
        }
        var rest = args.Skip(1).ToList();
        using var server = new LoginServer(rest.Where(a => a != "--closed"), rest.Contains("--closed"), Console.Out);
        server.Start(port);
        Console.WriteLine($"login 127.0.0.1:{server.Port}, attestation 127.0.0.1:{server.Port + 1}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
