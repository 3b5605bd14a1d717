/*
 * On a client disconnect signal, unloads the subclass's scene and then additively loads its
 * reconnection scene, unless IgnoreDisconnect was called first.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.Networking
{
	public class DisconnectionHandlerBase : MonoBehaviour
	{
		protected virtual string SceneName => null;
		protected virtual string ReconnectionSceneName => null;
		private bool _ignoringDisconnect = false;

		/// <summary>
		/// Subscribed in Awake and removed in OnDestroy, so the handler keeps listening while the
		/// component is disabled.
		/// </summary>
		private void Awake()
		{
			Signals.Get<OnClientDisconnectedSignal>().AddListener(OnDisconnected);
		}

		private void OnDestroy()
		{
			Signals.Get<OnClientDisconnectedSignal>().RemoveListener(OnDisconnected);
		}

		private void OnDisconnected()
		{
			if(_ignoringDisconnect)
			{
				return;
			}

			Debug.Log("[DisconnectionHandlerBase] Disconnected from server.");
			OnDisconnectedAsync().Forget();
		}

		private async UniTaskVoid OnDisconnectedAsync()
		{
			await SceneManager.UnloadSceneAsync(SceneName);
			await SceneManager.LoadSceneAsync(ReconnectionSceneName, LoadSceneMode.Additive);
		}

		/// <summary>
		/// Nothing resets this flag, so every later disconnect is ignored for this object's
		/// lifetime.
		/// </summary>
		public void IgnoreDisconnect()
		{
			_ignoringDisconnect = true;
		}
	}
}
