// Stand-in for Mirror.NetworkConnection / NetworkConnectionToClient / NetworkConnectionToServer (Mirror): in-process connections, no transport.
namespace Mirror
{
    public abstract partial class NetworkConnection
    {
        public const int LocalConnectionId = 0;

        public readonly int connectionId;
        public bool isAuthenticated;
        public bool isReady;

        // The player object of this connection, if one was added.
        public NetworkIdentity identity { get; internal set; }

        protected NetworkConnection(int networkConnectionId)
        {
            connectionId = networkConnectionId;
        }

        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";
    }

    // The server's side of a client's connection (the host's own client has connectionId 0).
    public partial class NetworkConnectionToClient : NetworkConnection
    {
        private readonly string _address;

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost")
            : base(networkConnectionId)
        {
            _address = clientAddress;
        }

        // Kicks the client: the server forgets the connection and the in-process client is disconnected.
        public override void Disconnect() => NetworkServer.DisconnectConnection(this);
    }

    // The client's side of its connection to the server.
    public partial class NetworkConnectionToServer : NetworkConnection
    {
        public NetworkConnectionToServer()
            : base(LocalConnectionId)
        {
        }

        public override void Disconnect() => NetworkClient.Disconnect();
    }
}
