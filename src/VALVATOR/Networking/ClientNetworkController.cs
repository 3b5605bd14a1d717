/*
 * Keeps a Mirror client connected by starting it and, when the disconnect signal arrives, calling
 * StartClient again after half a second unless CancelConnectionAttempt has turned auto-reconnect
 * off. Signal listeners live from OnEnable to OnDisable. On connection it stores the address and a
 * success flag in PlayerPrefs, which NetworkDiscoveryJoiner reads back, and keeps the screen awake
 * until a cancel or a disconnect without reconnect.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror;
using System;
using System.Threading;
using UnityEngine;

namespace VALVATOR.Networking
{
	public class ClientNetworkController : MonoBehaviour
	{
		// Private Methods and Functions

		private CancellationTokenSource _reconnectCts;
		/// <summary>
		/// Cleared only by CancelConnectionAttempt; ConnectToNetwork and OnConnected set it back to
		/// true, the discovery path leaves it as it is.
		/// </summary>
		private bool _autoReconnect = true;
		private const float ReconnectInterval = 0.5f;

		private void OnEnable()
		{
			Signals.Get<OnClientConnectedSignal>().AddListener(OnConnected);
			Signals.Get<OnClientDisconnectedSignal>().AddListener(OnDisconnected);
		}
		private void OnDisable()
		{
			Signals.Get<OnClientConnectedSignal>().RemoveListener(OnConnected);
			Signals.Get<OnClientDisconnectedSignal>().RemoveListener(OnDisconnected);
		}

		public void ConnectToNetwork(string address)
		{
			var networkManager = NetworkManager.singleton;
			networkManager.networkAddress = address;

			ConnectToNetwork();
		}

		private void ConnectToNetwork()
		{
			Debug.Log("Attempting to connect...");

			_autoReconnect = true;
			NetworkManager.singleton.StartClient();
		}
		internal void ConnectToNetworkViaNetworkDiscovery(Uri uri)
		{
			Debug.Log("Attempting to connect via Network Discovery...");

			NetworkManager.singleton.StartClient(uri);
		}
		private void OnConnected()
		{
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
			_autoReconnect = true;

			PlayerPrefs.SetInt("Last Server Connection Successful", 1);
			PlayerPrefs.SetString("Last Server IP Address", NetworkManager.singleton.networkAddress);
		}

		private void OnDisconnected()
		{
			if (_autoReconnect)
			{
				DelayedReconnectAsync().Forget();
			}
			else
			{
				Screen.sleepTimeout = SleepTimeout.SystemSetting;
			}
		}

		private async UniTaskVoid DelayedReconnectAsync()
		{
			// Cancels a delay still pending, so repeated disconnects leave one reconnect scheduled
			// instead of several.
			_reconnectCts?.Cancel();
			_reconnectCts?.Dispose();
			_reconnectCts = new CancellationTokenSource();

			try
			{
				await UniTask.Delay(TimeSpan.FromSeconds(ReconnectInterval), cancellationToken: _reconnectCts.Token);
				// Checked again after the delay because CancelConnectionAttempt may have run while
				// waiting.
				if (_autoReconnect)
				{
					ConnectToNetwork();
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		public void CancelConnectionAttempt(bool forgetLastIpAddress)
		{
			Screen.sleepTimeout = SleepTimeout.SystemSetting;

			// Only the success flag is reset; the stored address stays in PlayerPrefs.
			if (forgetLastIpAddress)
			{
				PlayerPrefs.SetInt("Last Server Connection Successful", 0);
			}

			// Cleared before the transport shuts down so a disconnect signal that follows restores
			// the sleep timeout instead of scheduling a reconnect.
			_autoReconnect = false;
			_reconnectCts?.Cancel();
			_reconnectCts?.Dispose();
			_reconnectCts = null;
			Transport.active.Shutdown();
		}
	}
}
