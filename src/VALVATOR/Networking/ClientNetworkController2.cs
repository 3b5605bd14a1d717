/*
 * Makes one client connection attempt at a time to a given address, waiting for ConfigManager to
 * report its configs before calling StartClient. _isConnecting blocks new attempts while one runs;
 * it is released when the attempt ends unconnected, on the connected signal, or by Disconnect. A
 * successful connection stores the address in PlayerPrefs.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VALVATOR.Networking
{
	public class ClientNetworkController2 : MonoBehaviour
	{
		private bool _isConnecting = false;

		private void OnEnable()
		{
			Signals.Get<OnClientConnectedSignal>().AddListener(OnConnected);
		}

		private void OnDisable()
		{
			Signals.Get<OnClientConnectedSignal>().RemoveListener(OnConnected);
		}

		public void AttemptConnection(string ipAddress)
		{
			if(_isConnecting)
			{
				return;
			}

			Debug.Log($"[ClientNetworkController] Attempting to connect to {ipAddress}...");
			_isConnecting = true;
			AttemptConnectionInternal(ipAddress).Forget();
		}

		private async UniTaskVoid AttemptConnectionInternal(string ipAddress) 
		{
			// Load the configs so that they're available before connecting to the network
			await ConfigManager.Instance.GetConfigsStatusAsync();

			// Disconnect may have cleared the flag while configs were loading, and then this
			// attempt is dropped.
			if(_isConnecting)
			{
				ValvatorNetworkManager.singleton.networkAddress = ipAddress;
				ValvatorNetworkManager.singleton.StartClient();

				// Wait for the attempt to finish; if it did not connect, allow another attempt
				await UniTask.WaitWhile(() => NetworkClient.isConnecting);
				// When the attempt did connect, OnConnected releases the flag instead.
				if(!NetworkClient.isConnected)
				{
					_isConnecting = false;
				}
			}
		}

		private void OnConnected()
		{
			Debug.Log($"[ClientNetworkController] Connected to {ValvatorNetworkManager.singleton.networkAddress}.");
			_isConnecting = false;
			PlayerPrefs.SetString("Last Server IP Address", ValvatorNetworkManager.singleton.networkAddress);
		}

		public void Disconnect()
		{
			Debug.Log($"[ClientNetworkController] Disconnecting from {ValvatorNetworkManager.singleton.networkAddress}.");
			ValvatorNetworkManager.singleton.StopClient();
			_isConnecting = false;
		}
	}
}
