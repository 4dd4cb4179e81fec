using MiniLauncher.Network.Packets;

namespace MiniLauncher.Network
{
    public sealed class NetworkClient
    {
        public NetworkClient(string host, int port) { }
        public event EventHandler? OnConnected;
        public event EventHandler? OnError;
        public event EventHandler<NetworkClientEventArgs>? ClientEvents;
        public void StartClient() { throw new NotImplementedException(); }
        public void DoLogin(string login, string password) { throw new NotImplementedException(); }
        public void SelectWordlRequest(int index) { throw new NotImplementedException(); }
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
    public sealed class Default_Set
    {
        public uint account_serial;
        public uint[] world_master_key = new uint[4];
    }
}
