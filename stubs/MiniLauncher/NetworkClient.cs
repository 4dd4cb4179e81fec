// Replacement for the MiniLauncher library's login client (outside code that can't be had here).
// It speaks the launcher's own login protocol, UTF-8 lines over TCP (stubs/LoginServer answers it):
//   server: HELLO <server nonce, hex>       client: KEY <client nonce, hex>       server: KEY-OK
//     (the session key is SHA-256 of the server nonce followed by the client nonce)  -> CRYPTO_KEY_INFORM
//   client: LOGIN <login> <HMAC-SHA256(session key, password), hex>
//   server: FAIL WRONG_LOGIN | FAIL WRONG_PW | FAIL REJECTED <code> | FAIL SERVER_CLOSED
//           | FAIL ALREADY_IN_GAME | FAIL BANNED | WORLDS <count>                 -> SERVER_LIST_INFORM
//   client: WORLD <index>
//   server: SESSION <account serial> <key 0> <key 1> <key 2> <key 3> <world host:port>  -> SERVER_SESSION_RESULT
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MiniLauncher.Helper;
using MiniLauncher.Network.Packets;

namespace MiniLauncher.Network
{
    public sealed class NetworkClient(string host, int port)
    {
        private readonly object gate = new();
        private StreamWriter? writer;
        private byte[] sessionKey = [];
        private string login = "";
        private int worldIndex;

        public event EventHandler? OnConnected;
        public event EventHandler? OnError;
        public event EventHandler<NetworkClientEventArgs>? ClientEvents;

        // The connection loop: connects, then handles the server's lines until the connection ends.
        public void StartClient()
        {
            try
            {
                using var tcp = new TcpClient();
                if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException("Login server did not accept the connection.");
                var stream = tcp.GetStream();
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                lock (gate) writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                OnConnected?.Invoke(this, EventArgs.Empty);
                while (reader.ReadLine() is { } line)
                    Handle(line.Split(' '));
            }
            catch (Exception)
            {
            }
            lock (gate) writer = null;
            OnError?.Invoke(this, EventArgs.Empty);
        }

        public void DoLogin(string login, string password)
        {
            this.login = login;
            using var hmac = new HMACSHA256(sessionKey);
            Send("LOGIN " + login + " " + Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(password))));
        }

        public void SelectWordlRequest(int index)
        {
            worldIndex = index;
            Send("WORLD " + index);
        }

        private void Handle(string[] message)
        {
            switch (message[0])
            {
                case "HELLO":
                    var clientNonce = new byte[16];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(clientNonce);
                    using (var sha = SHA256.Create()) sessionKey = sha.ComputeHash(FromHex(message[1]).Concat(clientNonce).ToArray());
                    Send("KEY " + Hex(clientNonce));
                    break;
                case "KEY-OK":
                    Raise(NetworkClientEventArgs.Callback.CRYPTO_KEY_INFORM);
                    break;
                case "WORLDS":
                    Raise(NetworkClientEventArgs.Callback.SERVER_LIST_INFORM);
                    break;
                case "SESSION":
                    Raise(NetworkClientEventArgs.Callback.SERVER_SESSION_RESULT, defaultSet: new Default_Set
                    {
                        account_serial = uint.Parse(message[1]),
                        world_master_key = message.Skip(2).Take(4).Select(uint.Parse).ToArray(),
                        account_id = login,
                        world_index = worldIndex,
                        world_address = MiniLauncherConfig.WorldAddressOverride.Length > 0 ? MiniLauncherConfig.WorldAddressOverride : message[6]
                    });
                    break;
                case "FAIL":
                    Raise(message[1] switch
                    {
                        "WRONG_LOGIN" => NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_WRONG_LOGIN,
                        "WRONG_PW" => NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_WRONG_PW,
                        "REJECTED" => NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_REJECTED,
                        "SERVER_CLOSED" => NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_SERVER_CLOSED,
                        "ALREADY_IN_GAME" => NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_ALREADY_IN_GAME,
                        "BANNED" => NetworkClientEventArgs.Callback.LOGIN_ACCOUNT_BANNED,
                        _ => throw new InvalidDataException("Unknown login answer " + message[1])
                    }, message.Length > 2 ? int.Parse(message[2]) : 0);
                    break;
                default:
                    throw new InvalidDataException("Unknown login server message " + message[0]);
            }
        }

        private void Raise(NetworkClientEventArgs.Callback state, int status = 0, Default_Set? defaultSet = null) =>
            ClientEvents?.Invoke(this, new NetworkClientEventArgs { CState = state, AuthenticationStatus = status, DefaultSet = defaultSet ?? new() });

        private void Send(string line)
        {
            lock (gate)
            {
                if (writer == null) throw new InvalidOperationException("Not connected to the login server.");
                writer.WriteLine(line);
            }
        }

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        private static byte[] FromHex(string hex) =>
            Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    public sealed class NetworkClientEventArgs : EventArgs
    {
        public enum Callback { CRYPTO_KEY_INFORM, LOGIN_ACCOUNT_WRONG_LOGIN, LOGIN_ACCOUNT_REJECTED, LOGIN_ACCOUNT_WRONG_PW, LOGIN_ACCOUNT_SERVER_CLOSED, LOGIN_ACCOUNT_ALREADY_IN_GAME, LOGIN_ACCOUNT_BANNED, SERVER_LIST_INFORM, SERVER_SESSION_RESULT }
        public Callback CState { get; set; }
        public int AuthenticationStatus { get; set; }
        public Default_Set DefaultSet { get; set; } = new();
    }
}

namespace MiniLauncher.Network.Packets
{
    // The game session the login server hands out; ClientRunHelper.WriteTmp writes it for the game.
    public sealed class Default_Set
    {
        public uint account_serial;
        public uint[] world_master_key = new uint[4];
        public string account_id = "";
        public int world_index;
        public string world_address = "";
    }
}
