using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror;
using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Networking
{
	/// <summary>
	/// Mirror network manager that resolves a local IP for the running server, spawns the server
	/// relay, and turns connect, disconnect and start events into signals.
	/// </summary>
	public class ValvatorNetworkManager : NetworkManager
	{
		// Properties, Fields, and Events

		[Header("VALVATOR")]
		[SerializeField] private GameObject serverRelay;

		public const float ReconnectProcessingDelay = 0.5f;

		/// <summary>
		/// The cast throws if the active NetworkManager is of another type, and gives null when
		/// none exists.
		/// </summary>
		public static ValvatorNetworkManager singleton => (ValvatorNetworkManager)NetworkManager.singleton;
		/// <summary>
		/// Also true on a host, where the server runs alongside a local client.
		/// </summary>
		public static bool IsServer => NetworkServer.active;

		/// <summary>
		/// Resolved in OnStartServer and reset to null in OnStopServer, so it is null whenever no
		/// server is running.
		/// </summary>
		[SerializeField] private string localIpAddress;
		public string LocalIpAddress => localIpAddress;

		// Overrides that exist on NetworkManager/MonoBehavior

		public override void Awake()
		{
			base.Awake();
		}

		public override void OnValidate()
		{
			base.OnValidate();
		}


		public override void Start()
		{
			base.Start();
		}

		public override void LateUpdate()
		{
			base.LateUpdate();
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
		}


		// Unity Overrides

		/// <summary>
		/// Set the frame rate for a headless server.
		/// <para>Override if you wish to disable the behavior or set your own tick rate.</para>
		/// </summary>
		public override void ConfigureHeadlessFrameRate()
		{
			base.ConfigureHeadlessFrameRate();
		}


		/// <summary>
		/// This causes the server to switch scenes and sets the networkSceneName.
		/// <para>Clients that connect to this server will automatically switch to this scene. This is called automatically if onlineScene or offlineScene are set, but it can be called from user code to switch scenes again while the game is in progress. This automatically sets clients to be not-ready. The clients must call NetworkClient.Ready() again to participate in the new scene.</para>
		/// </summary>
		/// <param name="newSceneName"></param>
		public override void ServerChangeScene(string newSceneName)
		{
			base.ServerChangeScene(newSceneName);
		}


		/// <summary>
		/// Called from ServerChangeScene immediately before SceneManager.LoadSceneAsync is executed.
		/// </summary>
		public override void OnServerChangeScene(string newSceneName) 
		{			
			
		}


		/// <summary>
		/// Called on server when a scene load started by ServerChangeScene has completed.
		/// </summary>
		/// <param name="sceneName">Name of the scene that was loaded</param>
		public override void OnServerSceneChanged(string sceneName)
		{
			
		}


		/// <summary>
		/// Called from ClientChangeScene immediately before SceneManager.LoadSceneAsync is executed
		/// <para>This allows client to do work / cleanup / prep before the scene changes.</para>
		/// </summary>
		/// <param name="newSceneName">Name of the scene that's about to be loaded</param>
		/// <param name="sceneOperation">Scene operation that's about to happen</param>
		/// <param name="customHandling">true to indicate that scene loading will be handled through overrides</param>
		public override void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling) 
		{
			
		}

		/// <summary>
		/// Called on clients when a scene has completed loaded, when the scene load was initiated by the server.
		/// <para>Scene changes can cause player objects to be destroyed. The default implementation of OnClientSceneChanged in the NetworkManager is to add a player object for the connection if no player object exists.</para>
		/// </summary>
		public override void OnClientSceneChanged()
		{
			base.OnClientSceneChanged();
		}


		/// <summary>
		/// Called on server when a client connects.
		/// </summary>
		public override void OnServerConnect(NetworkConnectionToClient conn)
		{

		}

		/// <summary>
		/// Called on server when a client is ready.
		/// </summary>
		public override void OnServerReady(NetworkConnectionToClient conn)
		{
			base.OnServerReady(conn);
		}


		/// <summary>
		/// Called on server when a client adds a new player with NetworkClient.AddPlayer.
		/// <para>The default implementation for this function creates a new player object from the playerPrefab.</para>
		/// </summary>
		/// <param name="conn">Connection from client.</param>
		public override void OnServerAddPlayer(NetworkConnectionToClient conn)
		{
			base.OnServerAddPlayer(conn);
		}


		/// <summary>
		/// Called on server when a client disconnects.
		/// <para>Dispatches the disconnected client's connection id.</para>
		/// </summary>
		/// <param name="conn">Connection from client.</param>
		public override void OnServerDisconnect(NetworkConnectionToClient conn)
		{
			base.OnServerDisconnect(conn);
			// The base handling runs first, and only then is the connection id dispatched.
			Signals.Get<ServerOnClientDisconnected>().Dispatch(conn.connectionId);
		}


		/// <summary>
		/// Called on server when a transport error occurs.
		/// </summary>
		public override void OnServerError(NetworkConnectionToClient conn, TransportError transportError, string message)
		{
			
		}


		/// <summary>
		/// Called on server when a transport exception for a client connection is caught.
		/// </summary>
		public override void OnServerTransportException(NetworkConnectionToClient conn, Exception exception)
		{
			
		}


		/// <summary>
		/// Called on client when connected to a server.
		/// </summary>
		public override void OnClientConnect()
		{
			base.OnClientConnect();

			Signals.Get<OnClientConnectedSignal>().Dispatch();
		}


		/// <summary>
		/// Called on client when disconnected from a server.
		/// <para>This is called on the client when it disconnects from the server. Override this function to decide what happens when the client disconnects.</para>
		/// </summary>
		public override void OnClientDisconnect() 
		{
			base.OnClientDisconnect();

			Signals.Get<OnClientDisconnectedSignal>().Dispatch();
		}


		/// <summary>
		/// Called on client when a servers tells the client it is no longer ready.
		/// <para>This is commonly used when switching scenes.</para>
		/// </summary>
		public override void OnClientNotReady()
		{
			
		}


		/// <summary>
		/// Called on client when transport raises an error.
		/// </summary>
		public override void OnClientError(TransportError transportError, string message)
		{
			
		}


		/// <summary>
		/// Called on client when transport raises an exception.
		/// </summary>
		public override void OnClientTransportException(Exception exception)
		{
			
		}


		/// <summary>
		/// Called when a host is started.
		/// </summary>
		public override void OnStartHost()
		{
			Signals.Get<OnHostStartedSignal>().Dispatch();
		}


		/// <summary>
		/// Called when a server is started - including when a host is started.
		/// </summary>
		public override void OnStartServer()
		{
			// Resolved before the started signal so that listeners can already read
			// LocalIpAddress.
			localIpAddress = GetLocalIpAddress();
			Signals.Get<OnServerStartedSignal>().Dispatch();

			// Spawned after the server is active, as a child of this manager, so it is networked
			// to clients that connect later.
			NetworkServer.Spawn(Instantiate(serverRelay, transform));
		}


		/// <summary>
		/// This is invoked when a client is started.
		/// </summary>
		public override void OnStartClient()
		{
			// Saves the address this client connects with, under a fixed key.
			SessionPrefs.SetString("Server IP Address", networkAddress);



		}


		/// <summary>
		/// This is called when a host is stopped.
		/// </summary>
		public override void OnStopHost()
		{
			
		}


		/// <summary>
		/// This is called when a server is stopped - including when a host is stopped.
		/// </summary>
		public override void OnStopServer()
		{
			localIpAddress = null;

		}


		/// <summary>
		/// This is called when a client is stopped.
		/// </summary>
		public override void OnStopClient()
		{
			
		}

		/// <summary>
		/// Returns the first IPv4 address of this machine; IPv6 addresses are skipped. Gives
		/// "localhost" when no IPv4 address exists or host lookup throws.
		/// </summary>
		private static string GetLocalIpAddress()
		{
			try
			{
				var host = Dns.GetHostEntry(Dns.GetHostName());
				var ip = host.AddressList
					.AsValueEnumerable()
					.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
				return ip?.ToString() ?? "localhost";
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[{nameof(ValvatorNetworkManager)}] Could not resolve local IP address: {ex.Message}");
				return "localhost";
			}
		}

	}
}
