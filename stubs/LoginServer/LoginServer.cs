// Stand-in for the game's login server and its attestation port (login port + 1), on 127.0.0.1 only.
// It speaks the launcher's login protocol (described in stubs/MiniLauncher/NetworkClient.cs):
//   login port:       HELLO / KEY / KEY-OK, LOGIN -> FAIL ... | WORLDS 1, WORLD 0 -> SESSION
//   attestation port: ATTEST <login> <manifest version> <client root sha256> <signals> -> ACCEPT | REFUSE <reason>
// Accounts are "login:password[:state]", state one of banned, ingame, rejected=CODE, noattest.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace OmegaStubs;

public sealed class LoginServer(IEnumerable<string> accounts, bool closed = false, TextWriter? log = null) : IDisposable
{
    public const string WorldAddress = "127.0.0.1:37780";

    private readonly Dictionary<string, (string Password, string State, uint Serial)> accounts = accounts
        .Select((spec, index) => (Parts: spec.Split([':'], 3), Index: index))
        .ToDictionary(a => a.Parts[0], a => (a.Parts[1], a.Parts.Length > 2 ? a.Parts[2] : "", (uint)(1001 + a.Index)), StringComparer.Ordinal);
    private TcpListener? login, attestation;

    public int Port { get; private set; }

    // Listens on PORT and PORT + 1; port 0 picks a free pair.
    public void Start(int port = 0)
    {
        for (var attempt = 0; login == null; attempt++)
        {
            var first = new TcpListener(IPAddress.Loopback, port);
            first.Start();
            var second = new TcpListener(IPAddress.Loopback, ((IPEndPoint)first.LocalEndpoint).Port + 1);
            try
            {
                second.Start();
            }
            catch (SocketException)
            {
                first.Stop();
                if (port != 0 || attempt >= 20) throw;
                continue;
            }
            (login, attestation) = (first, second);
        }
        Port = ((IPEndPoint)login.LocalEndpoint).Port;
        _ = Accept(login, ServeLogin);
        _ = Accept(attestation!, ServeAttestation);
    }

    public void Stop()
    {
        login?.Stop();
        attestation?.Stop();
    }

    public void Dispose() => Stop();

    private static async Task Accept(TcpListener listener, Action<StreamReader, StreamWriter> serve)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                using (client)
                {
                    try
                    {
                        client.ReceiveTimeout = 30000;
                        var stream = client.GetStream();
                        serve(new StreamReader(stream, new UTF8Encoding(false)), new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
    }

    private void ServeLogin(StreamReader reader, StreamWriter writer)
    {
        var serverNonce = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(serverNonce);
        writer.WriteLine("HELLO " + Hex(serverNonce));
        var key = Expect(reader, "KEY", 2);
        byte[] sessionKey;
        using (var sha = SHA256.Create()) sessionKey = sha.ComputeHash(serverNonce.Concat(FromHex(key[1])).ToArray());
        writer.WriteLine("KEY-OK");
        var request = Expect(reader, "LOGIN", 3);
        var answer = Answer(request[1], request[2], sessionKey);
        log?.WriteLine($"login {request[1]}: {answer}");
        writer.WriteLine(answer);
        if (answer.StartsWith("FAIL")) return;
        var world = Expect(reader, "WORLD", 2);
        if (world[1] != "0") return;
        var account = accounts[request[1]];
        var masterKey = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(masterKey);
        var keys = Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(masterKey, i * 4));
        writer.WriteLine($"SESSION {account.Serial} {string.Join(" ", keys)} {WorldAddress}");
        log?.WriteLine($"session {request[1]}: serial {account.Serial}");
    }

    private string Answer(string name, string proof, byte[] sessionKey)
    {
        if (closed) return "FAIL SERVER_CLOSED";
        if (!accounts.TryGetValue(name, out var account)) return "FAIL WRONG_LOGIN";
        using (var hmac = new HMACSHA256(sessionKey))
            if (Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(account.Password))) != proof) return "FAIL WRONG_PW";
        return account.State switch
        {
            "banned" => "FAIL BANNED",
            "ingame" => "FAIL ALREADY_IN_GAME",
            var state when state.StartsWith("rejected=") => "FAIL REJECTED " + int.Parse(state.Substring(9)),
            _ => "WORLDS 1"
        };
    }

    private void ServeAttestation(StreamReader reader, StreamWriter writer)
    {
        var request = Expect(reader, "ATTEST", 5);
        var refused = accounts.TryGetValue(request[1], out var account) && account.State == "noattest";
        var answer = refused ? "REFUSE noattest"
            : request[3].Length != 64 || !request[3].All(Uri.IsHexDigit) ? "REFUSE malformed"
            : "ACCEPT";
        log?.WriteLine($"attest {request[1]} manifest {Uri.UnescapeDataString(request[2])}: {answer}");
        writer.WriteLine(answer);
    }

    private static string[] Expect(StreamReader reader, string command, int parts)
    {
        var message = (reader.ReadLine() ?? "").Split(' ');
        if (message[0] != command || message.Length != parts)
            throw new InvalidDataException("Expected " + command);
        return message;
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

    private static byte[] FromHex(string hex) =>
        Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
}
