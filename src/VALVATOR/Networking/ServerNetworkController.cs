using Cysharp.Threading.Tasks;
using Mirror;
using Mirror.Discovery;
using UnityEngine;

namespace VALVATOR.Networking
{
	public class ServerNetworkController: MonoBehaviour
	{
		/// <summary>
		/// Start the server (and client) when the scene starts or only when there is a critical mission needing it?
		/// (By default this should be TRUE for all environments, but since it is critical for the app to make the
		///		headset open as a host if EXIT_TO_DESKTOP is active, I added this variable to be able to
		///		turn off the autostart from the inspector for that case.)
		/// </summary>
		public bool startServerAutomatically = true;

		private void Start()
		{
			if (startServerAutomatically)
			{
				Debug.Log($"[ServerNetworkController] Starting host...");
				StartServer().Forget();
			}
		}

		/// <summary>
		/// If NetworkManager.singleton is missing, nothing is started or advertised. The manager
		/// must also carry a NetworkDiscovery component.
		/// </summary>
		async UniTaskVoid StartServer()
		{
			if (NetworkManager.singleton == null)
			{
				Debug.LogWarning("[ServerNetworkController] Network Manager could not be found!");
				return;
			}
			
			// A headless build runs a server only. Otherwise it runs a host with a local client.
			if (Utils.IsHeadless())
				NetworkManager.singleton.StartServer();
			else
				NetworkManager.singleton.StartHost();

			bool CheckInitCondition() => 
				NetworkClient.isConnected && 
				NetworkServer.active && 
				NetworkClient.active;

			// We need this second TCP connection initiated to:
			// - advertise the server through ther Mirror discovery process (UDP)
			// - give an echo of the server back to the clients(UDP) (needed for clients started in the host mode)
			if (!Utils.IsHeadless())
				await UniTask.WaitUntil(CheckInitCondition);
			
			// Without headless, advertising waits until the host's local client is connected. A
			// headless server advertises right after StartServer.
			NetworkManager.singleton
				.GetComponent<NetworkDiscovery>()
				.AdvertiseServer();
			
			Debug.Log($"[ServerNetworkController] Server started successfully.");
		}
	}
}
