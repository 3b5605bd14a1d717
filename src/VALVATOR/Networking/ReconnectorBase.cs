/*
 * Rejoins a known server once network discovery sees it again, then swaps scenes. A discovered
 * server whose host matches the network manager's address makes the client start and marks a
 * reconnection as pending. The next client-connected signal clears that mark and loads SceneName
 * additively. It then unloads ReconnectionSceneName. Subclasses supply both scene names.
 */
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Mirror.Discovery;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.Networking
{
    public class ReconnectorBase: MonoBehaviour
    {
        /// <summary>
        /// Set only when this class starts the client, so connections begun elsewhere never trigger
        /// the scene swap.
        /// </summary>
        bool _reconnecting;
        protected virtual string SceneName { get; }
        protected virtual string ReconnectionSceneName { get; }

        void Awake()
        {
            Signals
                .Get<OnClientConnectedSignal>()
                .AddListener(OnConnected);
            Signals
                .Get<NetworkDiscoveryListener.ServerListUpdatedSignal>()
                .AddListener(OnServerListUpdated);
        }

        void OnDestroy()
        {
            Signals
                .Get<OnClientConnectedSignal>()
                .RemoveListener(OnConnected);
            Signals
                .Get<NetworkDiscoveryListener.ServerListUpdatedSignal>()
                .RemoveListener(OnServerListUpdated);
        }

        void OnServerListUpdated(System.Collections.Generic.List<ServerResponse> serverList)
        {
            foreach (var serverResponse in serverList)
            {
                var ip = serverResponse.uri.Host;

                // Only the host part of the URI is compared, and the port is ignored; the first
                // match returns, so one update starts the client at most once.
                if (ValvatorNetworkManager.singleton.networkAddress == ip)
                {
                    Debug.Log("[ReconnectorBase] Reconnecting.");
                    _reconnecting = true;
                    ValvatorNetworkManager.singleton.StartClient();
                    return;
                }
            }
        }

        void OnConnected()
        {
            if (_reconnecting == false)
                return;
            _reconnecting = false;
            OnConnectedAsync().Forget();
        }

        protected virtual async UniTaskVoid OnConnectedAsync()
        {
            var sceneLoadRequest = SceneManager.LoadSceneAsync(SceneName, LoadSceneMode.Additive);
            // A null request means the scene could not be loaded, so the reconnection scene stays
            // too.
            if (sceneLoadRequest == null)
                return;

            // While activation is held, Unity stops progress at 0.9, which is the threshold
            // WaitForSceneLoadReady polls for.
            sceneLoadRequest.allowSceneActivation = false;
            await WaitForSceneLoadReady(sceneLoadRequest);
            sceneLoadRequest.allowSceneActivation = true;

            await UniTask.WaitUntil(() => sceneLoadRequest.isDone);
            await WaitForSceneToBeReady(SceneName);
            // Unloading waits until the new scene is valid and one more frame has passed.
            SceneManager.UnloadSceneAsync(ReconnectionSceneName);
        }

        protected static async UniTask WaitForSceneToBeReady(string sceneName)
        {
            await UniTask.WaitUntil(() => SceneManager.GetSceneByName(sceneName).IsValid());
            await UniTask.Yield();
        }
        
        protected static async UniTask WaitForSceneLoadReady(AsyncOperation sceneLoadRequest)
        {
            while (sceneLoadRequest.progress < 0.9f)
                await UniTask.Yield();
        }
    }
}
