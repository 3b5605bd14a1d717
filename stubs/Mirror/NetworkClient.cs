// Stand-in for Mirror.NetworkClient (Mirror): the one client of this process; it reaches only a server running in this process on a local address.
using System;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkClient
    {
        private enum ConnectState
        {
            None,
            Connecting,
            Connected,
            Disconnecting,
            Disconnected
        }

        private static ConnectState s_State;
        private static bool s_Host;
        private static string s_Address;
        private static bool s_ConnectedEventPending;

        public static NetworkConnectionToServer connection { get; private set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static bool ready { get; private set; }
        public static bool active => s_State == ConnectState.Connecting || s_State == ConnectState.Connected;
        public static bool activeHost => s_Host && active;
        public static bool isConnected => s_State == ConnectState.Connected;
        public static bool isConnecting => s_State == ConnectState.Connecting;

        // The server's side of this client's connection (NetworkServer.localConnection for the host); the sender of the
        // [Command]s this client calls (filled in by the weaver).
        public static NetworkConnectionToClient serverConnection { get; private set; }

        // Set by NetworkManager: the client-side events of the connection.
        internal static Action OnConnectedEvent;
        internal static Action OnDisconnectedEvent;

        static NetworkClient()
        {
            // Transport events arrive in the next frame, as Mirror processes them in its update.
            EngineLoop.AfterLateUpdate += NetworkLateUpdate;
        }

        // The host's client: connected at once; its connected event comes in the next frame.
        internal static void ConnectHost()
        {
            Begin(true, "localhost");
            s_State = ConnectState.Connected;
            serverConnection = NetworkServer.AddConnection(true, "localhost");
        }

        internal static void QueueConnectedEvent() => s_ConnectedEventPending = true;

        public static void Connect(string address)
        {
            Begin(false, address);
            s_State = ConnectState.Connecting;
            s_ConnectedEventPending = true;
        }

        /// <summary>
        /// Only the host is kept and the URI's port and scheme are ignored, whereas Mirror hands
        /// the whole URI to the transport.
        /// </summary>
        public static void Connect(Uri uri) => Connect(uri.Host);

        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("A connection has already been set as ready. There can only be one.");
                return false;
            }
            if (connection == null)
            {
                Debug.LogError("Ready() called with invalid connection object: conn=null");
                return false;
            }
            ready = true;
            connection.isReady = true;
            // The server handles readiness during this call, not later when a ready message
            // arrives as in Mirror.
            NetworkServer.OnReadyMessage(serverConnection);
            return true;
        }

        internal static void SetNotReady()
        {
            ready = false;
            if (connection != null)
            {
                connection.isReady = false;
            }
        }

        public static bool AddPlayer()
        {
            if (connection == null)
            {
                Debug.LogError("AddPlayer requires a valid NetworkClient.connection.");
                return false;
            }
            if (!ready)
            {
                Debug.LogError("AddPlayer requires a ready NetworkClient.");
                return false;
            }
            if (connection.identity != null)
            {
                Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?");
                return false;
            }
            // The server adds the player during this call rather than when Mirror's add-player
            // message is received.
            NetworkServer.OnAddPlayerMessage(serverConnection);
            return true;
        }

        // Leaves the server: the server sees the disconnection, then this client's disconnected event runs.
        public static void Disconnect()
        {
            if (s_State != ConnectState.Connecting && s_State != ConnectState.Connected)
            {
                return;
            }
            s_State = ConnectState.Disconnecting;
            ready = false;
            NetworkServer.OnTransportDisconnected(serverConnection);
            OnTransportDisconnected();
        }

        public static void Shutdown()
        {
            foreach (NetworkIdentity identity in NetworkServer.spawned.Values.ToList())
            {
                if (identity != null && identity.clientStarted)
                {
                    identity.clientStarted = false;
                    identity.isClient = false;
                    identity.InvokeOnStopClient();
                }
            }
            s_State = ConnectState.None;
            s_Host = false;
            s_ConnectedEventPending = false;
            ready = false;
            connection = null;
            serverConnection = null;
            // OnConnectedEvent and OnDisconnectedEvent stay assigned here, and only ResetStatics
            // clears them, while Mirror's Shutdown clears its client events.
            localPlayer = null;
        }

        internal static void OnTransportDisconnected()
        {
            if (s_State == ConnectState.Disconnected || s_State == ConnectState.None)
            {
                return;
            }
            s_State = ConnectState.Disconnected;
            s_ConnectedEventPending = false;
            ready = false;
            OnDisconnectedEvent?.Invoke();
        }

        private static void Begin(bool host, string address)
        {
            s_Host = host;
            s_Address = address;
            ready = false;
            localPlayer = null;
            serverConnection = null;
            connection = new NetworkConnectionToServer();
        }

        // Once a frame: delivers the connected event, or the failure when no server of this process answers.
        private static void NetworkLateUpdate()
        {
            if (!s_ConnectedEventPending)
            {
                return;
            }
            s_ConnectedEventPending = false;
            if (!s_Host)
            {
                if (s_State != ConnectState.Connecting)
                {
                    return;
                }
                if (!NetworkServer.active || !Utils.IsLocalAddress(s_Address))
                {
                    OnTransportDisconnected();
                    return;
                }
                serverConnection = NetworkServer.AddConnection(false, "127.0.0.1");
                s_State = ConnectState.Connected;
                NetworkServer.OnConnected(serverConnection);
            }
            if (s_State == ConnectState.Connected)
            {
                OnConnectedEvent?.Invoke();
            }
        }

        internal static void ResetStatics()
        {
            s_State = ConnectState.None;
            s_Host = false;
            s_Address = null;
            s_ConnectedEventPending = false;
            ready = false;
            connection = null;
            serverConnection = null;
            localPlayer = null;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }
    }
}
