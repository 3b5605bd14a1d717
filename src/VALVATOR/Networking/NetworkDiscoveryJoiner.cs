/*
 * Chooses between automatic LAN discovery and manual entry from the "Network Discovery"
 * PlayerPref, which defaults to on. In discovery mode a coroutine starts Mirror's NetworkDiscovery
 * and, once a second, hands the latest found server URI to ClientNetworkController if no client is
 * active; OnServerFound only records that URI. A successful connection stops discovery and loads
 * the configured scene. Each mode change stops discovery first, so only one loop runs.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using EditorAttributes;
using Mirror;
using Mirror.Discovery;
using System;
using System.Collections;
using System.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.Networking
{
	public class NetworkDiscoveryJoiner : MonoBehaviour
	{
		// Fields

		[Header("References")]
		[SerializeField] private ClientNetworkController clientNetworkControl;

		/// <summary>
		/// Cached and reused by each loop pass so waiting allocates no new object.
		/// </summary>
		private readonly WaitForSeconds _autoConnectInterval = new WaitForSeconds(1);

		[SerializeField][SceneDropdown] private string onConnectedScene;

		private ConnectionMode _connectionMode;
		private bool _networkDiscoveryInProgress;
		private Coroutine _networkDiscoveryLoop;
		private Uri _serverUri;

		private NetworkDiscovery _networkDiscovery;




		// Private Methods and Functions

		private void OnEnable()
		{
			Signals.Get<OnClientConnectedSignal>().AddListener(OnConnected);

			// The NetworkDiscovery component must sit on the NetworkManager's object; OnEnable
			// runs before Start, so this is set before SetConnectionMode uses it.
			_networkDiscovery = NetworkManager.singleton.GetComponent<NetworkDiscovery>();
			_networkDiscovery.OnServerFound.AddListener(OnServerFound);
		}

		private void OnDisable()
		{
			Signals.Get<OnClientConnectedSignal>().RemoveListener(OnConnected);


			_networkDiscovery.OnServerFound.RemoveListener(OnServerFound);
		}

		private void Start()
		{
			var networkDiscoveryToggle = PlayerPrefs.GetInt("Network Discovery", 1) == 1;
			ProcessNetworkDiscovery(networkDiscoveryToggle);
		}

		private void ProcessNetworkDiscovery(bool newNetworkDiscovery)
		{
			SetConnectionMode(newNetworkDiscovery ? ConnectionMode.NetworkDiscovery : ConnectionMode.Manual);
		}

		private void SetConnectionMode(ConnectionMode newConnectionMode)
		{
			_connectionMode = newConnectionMode;

			StopNetworkDiscovery();

			switch(_connectionMode)
			{
				case ConnectionMode.NetworkDiscovery:
					PlayerPrefs.SetInt("Network Discovery", 1);

					// Stops any pending reconnect from ClientNetworkController without forgetting
					// the last address.
					clientNetworkControl.CancelConnectionAttempt(false);
					_networkDiscoveryLoop = StartCoroutine(NetworkDiscoveryConnect());

					break;

				case ConnectionMode.Manual:
					PlayerPrefs.SetInt("Network Discovery", 0);

					if (PlayerPrefs.GetInt("Last Server Connection Successful", 0) == 1)
					{
						Debug.Log("Previous connection was successful.  Populating Access Code entry to the last known server.");

						// If a previous connection was successful, default to the last networkAddress
						IPAddress.TryParse(PlayerPrefs.GetString("Last Server IP Address"), out _);
					}

					break;
			}
		}

		private void StopNetworkDiscovery()
		{
			if(_networkDiscoveryLoop != null)
			{
				StopCoroutine(_networkDiscoveryLoop);
			}

			_networkDiscoveryInProgress = false;
			_networkDiscovery.StopDiscovery();
		}

		private IEnumerator NetworkDiscoveryConnect()
		{
			_networkDiscovery.StartDiscovery();
			_networkDiscoveryInProgress = true;

			while(_networkDiscoveryInProgress)
			{
				if(_serverUri != null && !NetworkClient.active)
				{
					clientNetworkControl.ConnectToNetworkViaNetworkDiscovery(_serverUri);
					// Cleared so one response triggers one attempt; a later broadcast sets it
					// again.
					_serverUri = null;
				}

				yield return _autoConnectInterval;
			}
		}

		private void OnConnected()
		{
			StopNetworkDiscovery();
			// Loaded in single mode, replacing the scenes that are open.
			SceneManager.LoadScene(onConnectedScene);
		}

		private void OnServerFound(ServerResponse serverResponse)
		{
			_serverUri = serverResponse.uri;
		}
	}
}
