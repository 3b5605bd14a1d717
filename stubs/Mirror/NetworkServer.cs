// Stand-in for Mirror.NetworkServer (Mirror): the server of host mode in one process: active flag, connections, Spawn/Destroy with OnStartServer/OnStartClient.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkServer
    {
        private static uint s_NextNetId = 1;
        private static int s_NextConnectionId = 1;

        public static bool active { get; private set; }
        public static int maxConnections;

        // The host's own client (connectionId 0), or null.
        public static NetworkConnectionToClient localConnection { get; private set; }

        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        // Set by NetworkManager: the server-side events of a connection.
        internal static Action<NetworkConnectionToClient> OnConnectedEvent;
        internal static Action<NetworkConnectionToClient> OnDisconnectedEvent;
        internal static Action<NetworkConnectionToClient> OnReadyEvent;
        internal static Action<NetworkConnectionToClient> OnAddPlayerEvent;

        static NetworkServer()
        {
            EngineLoop.AfterReset += ResetStatics;
        }

        /// <summary>
        /// Only maxConnections and the active flag are set here. Mirror's Listen also registers the
        /// server's message handlers and starts the transport's server, so in this stub no
        /// connection can arrive from outside.
        /// </summary>
        public static void Listen(int maxConns)
        {
            maxConnections = maxConns;
            active = true;
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (obj == null)
            {
                Debug.LogError("NetworkServer.Spawn: the object is null.");
                return;
            }
            // The Player's tables may leave the NetworkIdentity out: add it as the editor's RequireComponent would.
            if (!obj.TryGetComponent(out NetworkIdentity identity))
            {
                // Mirror logs an error and spawns nothing when the object has no NetworkIdentity;
                // this stub adds one and goes on.
                identity = obj.AddComponent<NetworkIdentity>();
            }
            if (identity.isServer && identity.netId != 0)
            {
                Debug.LogWarning($"{identity.name} with netId={identity.netId} was already spawned.");
                return;
            }

            identity.connectionToClient = ownerConnection;
            identity.isOwned = ownerConnection != null && ownerConnection == NetworkClient.serverConnection;
            identity.isLocalPlayer = NetworkClient.localPlayer == identity;
            identity.isClient = NetworkClient.active;
            identity.isServer = true;
            identity.destroyCalled = false;
            identity.netId = s_NextNetId++;
            // Unlike Mirror, no spawn message goes to any connection's client; only the in-process
            // client is started below.
            spawned[identity.netId] = identity;
            identity.InvokeOnStartServer();

            // The in-process client sees the spawn once it is ready (at once for objects spawned later).
            if (NetworkClient.ready)
            {
                StartOnClient(identity);
            }
        }

        // Spawns the active scene objects that carry a NetworkIdentity or a NetworkBehaviour and are not spawned yet.
        public static bool SpawnObjects()
        {
            if (!active)
            {
                return false;
            }
            // Only active objects are gathered, since FindObjectsByType leaves inactive ones out
            // by default, and no sceneId is checked. Mirror also collects inactive scene objects,
            // activates them and spawns those that have a sceneId.
            HashSet<NetworkIdentity> identities = new HashSet<NetworkIdentity>(
                UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None));
            foreach (NetworkBehaviour behaviour in UnityEngine.Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None))
            {
                NetworkIdentity identity = behaviour.FindIdentity();
                if (identity == null)
                {
                    identity = behaviour.gameObject.AddComponent<NetworkIdentity>();
                }
                identities.Add(identity);
            }
            foreach (NetworkIdentity identity in identities)
            {
                if (identity != null && !identity.isServer)
                {
                    identity.isSceneObject = true;
                    Spawn(identity.gameObject, identity.connectionToClient);
                }
            }
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null)
            {
                Debug.Log("NetworkServer.Destroy(): object is null");
                return;
            }
            if (!obj.TryGetComponent(out NetworkIdentity identity) || !identity.isServer)
            {
                // Not spawned: destroy it locally, as Mirror does for objects it does not know.
                UnityEngine.Object.Destroy(obj);
                return;
            }
            identity.destroyCalled = true;
            DestroyObject(identity, true);
        }

        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            // Mirror sends the connection every spawned object it observes. Here only the
            // in-process client's side is started, and any other connection just gets isReady.
            if (conn == NetworkClient.serverConnection)
            {
                foreach (NetworkIdentity identity in spawned.Values.ToList())
                {
                    StartOnClient(identity);
                }
            }
        }

        public static void SetAllClientsNotReady()
        {
            foreach (NetworkConnectionToClient conn in connections.Values)
            {
                conn.isReady = false;
            }
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            // Mirror returns false with a warning when the player has no NetworkIdentity. This
            // stub adds one first, even when the connection already has a player and false
            // follows.
            if (!player.TryGetComponent(out NetworkIdentity identity))
            {
                identity = player.AddComponent<NetworkIdentity>();
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            identity.connectionToClient = conn;
            if (conn == NetworkClient.serverConnection)
            {
                identity.isOwned = true;
                NetworkClient.localPlayer = identity;
                NetworkClient.connection.identity = identity;
            }
            SetClientReady(conn);
            Spawn(player, conn);
            return true;
        }

        // Destroys the objects the connection owns (its player among them).
        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in spawned.Values.Where(i => i != null && i.connectionToClient == conn).ToList())
            {
                identity.destroyCalled = true;
                DestroyObject(identity, true);
            }
            conn.identity = null;
        }

        public static void Shutdown()
        {
            if (active)
            {
                foreach (NetworkConnectionToClient conn in connections.Values.ToList())
                {
                    DisconnectConnection(conn);
                }
            }
            active = false;
            localConnection = null;
            connections.Clear();
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (identity == null)
                {
                    continue;
                }
                if (identity.isSceneObject)
                {
                    DestroyObject(identity, false);
                    identity.ResetState();
                    identity.gameObject.SetActive(false);
                }
                else
                {
                    identity.destroyCalled = true;
                    DestroyObject(identity, true);
                }
            }
            spawned.Clear();
        }

        // A connection arrives (the host's own client or the in-process client).
        internal static NetworkConnectionToClient AddConnection(bool host, string address)
        {
            NetworkConnectionToClient conn = host
                ? new NetworkConnectionToClient(NetworkConnection.LocalConnectionId, "localhost")
                : new NetworkConnectionToClient(s_NextConnectionId++, address);
            if (host)
            {
                localConnection = conn;
            }
            connections[conn.connectionId] = conn;
            return conn;
        }

        internal static void OnConnected(NetworkConnectionToClient conn) => OnConnectedEvent?.Invoke(conn);
        internal static void OnReadyMessage(NetworkConnectionToClient conn)
        {
            if (OnReadyEvent != null)
            {
                OnReadyEvent(conn);
            }
            else
            {
                SetClientReady(conn);
            }
        }

        internal static void OnAddPlayerMessage(NetworkConnectionToClient conn) => OnAddPlayerEvent?.Invoke(conn);

        // The client of this connection went away: the server forgets it and raises OnServerDisconnect.
        internal static void OnTransportDisconnected(NetworkConnectionToClient conn)
        {
            if (conn == null || !connections.ContainsKey(conn.connectionId))
            {
                return;
            }
            OnDisconnectedEvent?.Invoke(conn);
            connections.Remove(conn.connectionId);
            if (conn == localConnection)
            {
                localConnection = null;
            }
        }

        // The server kicks a connection: the in-process client on it is disconnected too.
        internal static void DisconnectConnection(NetworkConnectionToClient conn)
        {
            OnTransportDisconnected(conn);
            if (conn == NetworkClient.serverConnection)
            {
                NetworkClient.OnTransportDisconnected();
            }
        }

        // The in-process client sees the object: OnStartClient, then authority and local player.
        internal static void StartOnClient(NetworkIdentity identity)
        {
            if (identity == null || identity.clientStarted)
            {
                return;
            }
            identity.clientStarted = true;
            identity.isClient = true;
            identity.InvokeOnStartClient();
            if (identity.isOwned)
            {
                identity.InvokeOnStartAuthority();
            }
            if (identity.isLocalPlayer || NetworkClient.localPlayer == identity)
            {
                identity.isLocalPlayer = true;
                identity.InvokeOnStartLocalPlayer();
            }
        }

        // Unspawns: OnStopClient (when the in-process client saw it), OnStopServer, then destroys the object if asked.
        internal static void DestroyObject(NetworkIdentity identity, bool destroyGameObject)
        {
            spawned.Remove(identity.netId);
            if (identity.clientStarted)
            {
                identity.InvokeOnStopClient();
                identity.clientStarted = false;
            }
            identity.InvokeOnStopServer();
            identity.isServer = false;
            if (NetworkClient.localPlayer == identity)
            {
                NetworkClient.localPlayer = null;
            }
            if (destroyGameObject && identity.gameObject != null)
            {
                UnityEngine.Object.Destroy(identity.gameObject);
            }
        }

        private static void ResetStatics()
        {
            active = false;
            localConnection = null;
            connections.Clear();
            spawned.Clear();
            s_NextNetId = 1;
            s_NextConnectionId = 1;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnReadyEvent = null;
            OnAddPlayerEvent = null;
            NetworkClient.ResetStatics();
        }
    }
}
