// Stand-in for Mirror.NetworkManager (Mirror): starts/stops host, server and client in this process and calls the overridable callbacks in Mirror's order.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public partial class NetworkManager : MonoBehaviour
    {
        private enum Mode
        {
            Offline,
            ServerOnly,
            ClientOnly,
            Host
        }

        public static NetworkManager singleton { get; internal set; }

        public bool dontDestroyOnLoad = true;
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public Transport transport;
        public GameObject playerPrefab;
        public bool autoCreatePlayer = true;

        private Mode _mode = Mode.Offline;
        private string _networkSceneName = "";
        private AsyncOperation _loadingSceneAsync;

        // ── Unity messages ──────────────────────────────────────────────────

        public virtual void Awake()
        {
            InitializeSingleton();
        }

        public virtual void OnValidate()
        {
        }

        /// <summary>
        /// Empty, so nothing starts by itself, while Mirror's Start can start a server at once when
        /// running headless.
        /// </summary>
        public virtual void Start()
        {
        }

        // Finishes a scene change started by ServerChangeScene.
        public virtual void LateUpdate()
        {
            if (_loadingSceneAsync != null && _loadingSceneAsync.isDone)
            {
                _loadingSceneAsync = null;
                FinishLoadScene();
            }
        }

        public virtual void OnDestroy()
        {
        }

        // Mirror sets the frame rate of a headless server here; the stand-in's frame loop has a fixed step.
        public virtual void ConfigureHeadlessFrameRate()
        {
        }

        // ── Start and stop ──────────────────────────────────────────────────

        // Order: OnStartServer, then the server's scene objects are spawned.
        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            _mode = Mode.ServerOnly;
            SetupServer();
            OnStartServer();
            NetworkServer.SpawnObjects();
        }

        // Order: OnStartServer, OnStartHost, scene objects spawned, OnServerConnect(host connection), OnStartClient;
        // next frame: OnClientConnect -> (default) OnServerReady -> OnServerAddPlayer.
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            _mode = Mode.Host;
            SetupServer();
            NetworkClient.ConnectHost();
            OnStartServer();
            OnStartHost();
            NetworkServer.SpawnObjects();
            SetupClient();
            NetworkServer.OnConnected(NetworkServer.localConnection);
            NetworkClient.QueueConnectedEvent();
            OnStartClient();
        }

        // Order: OnStartClient; next frame: OnClientConnect (a server of this process at a local address) or OnClientDisconnect, OnStopClient.
        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            _mode = NetworkServer.active ? Mode.Host : Mode.ClientOnly;
            SetupClient();
            if (string.IsNullOrWhiteSpace(networkAddress))
            {
                Debug.LogError("Must set the Network Address field in the manager");
                return;
            }
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        public void StartClient(Uri uri)
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            _mode = NetworkServer.active ? Mode.Host : Mode.ClientOnly;
            SetupClient();
            networkAddress = uri.Host;
            NetworkClient.Connect(uri);
            OnStartClient();
        }

        // Order: OnStopHost, then StopClient (OnServerDisconnect(host connection), OnClientDisconnect, OnStopClient), then StopServer (OnStopServer).
        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        // Order: OnStopServer, then spawned objects get OnStopServer and are destroyed (scene objects are kept, deactivated).
        public void StopServer()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            OnStopServer();
            NetworkServer.Shutdown();
            _mode = Mode.Offline;
            _networkSceneName = "";
        }

        // Order (host): OnServerDisconnect(host connection), OnClientDisconnect, OnStopClient, then spawned objects get OnStopClient.
        public void StopClient()
        {
            if (_mode == Mode.Offline)
            {
                return;
            }
            NetworkClient.Disconnect();
        }

        // ── Scenes ──────────────────────────────────────────────────────────

        // Loads the scene on the server; when it is loaded, spawns its objects, then OnServerSceneChanged and OnClientSceneChanged.
        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrWhiteSpace(newSceneName))
            {
                Debug.LogError("ServerChangeScene empty scene name");
                return;
            }
            NetworkServer.SetAllClientsNotReady();
            _networkSceneName = newSceneName;
            OnServerChangeScene(newSceneName);
            if (NetworkClient.isConnected)
            {
                NetworkClient.SetNotReady();
                OnClientNotReady();
                OnClientChangeScene(newSceneName, SceneOperation.Normal, false);
            }
            // Clients get no scene message: the in-process client's callbacks run directly here
            // and in FinishLoadScene, where Mirror sends a scene message to clients.
            _loadingSceneAsync = SceneManager.LoadSceneAsync(newSceneName);
        }

        public virtual void OnServerChangeScene(string newSceneName)
        {
        }

        public virtual void OnServerSceneChanged(string sceneName)
        {
        }

        public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
        {
        }

        // Default: the client becomes ready again and adds its player if it has none.
        public virtual void OnClientSceneChanged()
        {
            if (NetworkClient.connection != null && NetworkClient.connection.isAuthenticated && !NetworkClient.ready)
            {
                NetworkClient.Ready();
            }
            if (NetworkClient.connection != null && NetworkClient.connection.isAuthenticated && autoCreatePlayer && NetworkClient.localPlayer == null)
            {
                NetworkClient.AddPlayer();
            }
        }

        // ── Server callbacks ────────────────────────────────────────────────

        public virtual void OnServerConnect(NetworkConnectionToClient conn)
        {
        }

        // Default: marks the connection ready, so the in-process client sees the spawned objects (OnStartClient).
        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        // Default: instantiates playerPrefab and adds it as the connection's player.
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            // The player keeps the prefab's own position and rotation, whereas Mirror's default
            // places it at GetStartPosition when start positions exist.
            GameObject player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        // Default: destroys the connection's player and owned objects.
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError transportError, string message)
        {
        }

        public virtual void OnServerTransportException(NetworkConnectionToClient conn, Exception exception)
        {
        }

        // ── Client callbacks ────────────────────────────────────────────────

        // Default: the client becomes ready and, with autoCreatePlayer, asks for its player.
        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready)
            {
                NetworkClient.Ready();
            }
            if (autoCreatePlayer)
            {
                NetworkClient.AddPlayer();
            }
        }

        public virtual void OnClientDisconnect()
        {
        }

        public virtual void OnClientNotReady()
        {
        }

        public virtual void OnClientError(TransportError transportError, string message)
        {
        }

        public virtual void OnClientTransportException(Exception exception)
        {
        }

        // ── Start/stop callbacks ────────────────────────────────────────────

        public virtual void OnStartHost()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopHost()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStopClient()
        {
        }

        // ── Internals ───────────────────────────────────────────────────────

        // One NetworkManager at a time: a second one (kept across scenes) destroys itself.
        private bool InitializeSingleton()
        {
            if (singleton != null && singleton == this)
            {
                return true;
            }
            if (dontDestroyOnLoad)
            {
                if (singleton != null)
                {
                    Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                    Destroy(gameObject);
                    return false;
                }
                singleton = this;
                transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                singleton = this;
            }

            if (transport == null && !TryGetComponent(out transport))
            {
                // With no Transport assigned or on this object, a bare one is added, whereas
                // Mirror throws an InvalidOperationException.
                transport = gameObject.AddComponent<Transport>();
            }
            Transport.active = transport;
            return true;
        }

        private void SetupServer()
        {
            InitializeSingleton();
            ConfigureHeadlessFrameRate();
            NetworkServer.Listen(maxConnections);
            NetworkServer.OnConnectedEvent = OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.OnReadyEvent = OnServerReady;
            NetworkServer.OnAddPlayerEvent = OnServerAddPlayerInternal;
        }

        private void SetupClient()
        {
            InitializeSingleton();
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnectInternal;
        }

        private void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            // The connection is marked authenticated at once, while Mirror first runs the assigned
            // authenticator, if there is one.
            conn.isAuthenticated = true;
            OnServerConnect(conn);
        }

        private void OnServerAddPlayerInternal(NetworkConnectionToClient conn)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        private void OnClientConnectInternal()
        {
            // Authenticated at once on the client side too, without the authenticator step that
            // Mirror runs when one is assigned.
            NetworkClient.connection.isAuthenticated = true;
            OnClientConnect();
        }

        private void OnClientDisconnectInternal()
        {
            if (_mode == Mode.ServerOnly || _mode == Mode.Offline)
            {
                return;
            }
            OnClientDisconnect();
            _mode = _mode == Mode.Host ? Mode.ServerOnly : Mode.Offline;
            OnStopClient();
            NetworkClient.Shutdown();
        }

        private void FinishLoadScene()
        {
            NetworkServer.SpawnObjects();
            OnServerSceneChanged(_networkSceneName);
            if (NetworkClient.isConnected)
            {
                OnClientSceneChanged();
            }
        }
    }
}
