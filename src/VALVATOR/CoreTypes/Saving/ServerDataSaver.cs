/*
 * Answers snapshot save and load requests over signals. On save it builds a fresh ServerSaveData,
 * asks for the counter data, and returns the result through the caller's callback. On load it
 * passes the counters and load options straight on. Listeners are added in Awake and removed in
 * OnDestroy.
 */
using UnityEngine;
using EditorAttributes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Saving {
    // The snapshot's server part: state that belongs to the session rather than to a ship (the script counters).
    public class ServerDataSaver : MonoBehaviour {
        [SerializeField, ReadOnly] private ServerSaveData serverData;

        private void Awake() {
            Signals.Get<RequestSaveServerDataSignal>().AddListener(OnSaveServerDataRequested);
            Signals.Get<RequestLoadServerDataSignal>().AddListener(OnLoadServerDataRequested);
        }

        private void OnDestroy() {
            Signals.Get<RequestSaveServerDataSignal>().RemoveListener(OnSaveServerDataRequested);
            Signals.Get<RequestLoadServerDataSignal>().RemoveListener(OnLoadServerDataRequested);
        }

        private void OnSaveServerDataRequested(System.Action<ServerSaveData> callback) {
            serverData = new ServerSaveData();

            // Dispatch runs its listeners synchronously, so the counters are filled in before the
            // callback below runs. If no listener answers, counters keeps the empty default.
            Signals.Get<RequestSaveCounterDataSignal>().Dispatch((data) => {serverData.counters = data;});

            callback?.Invoke(serverData);
        }

        private static void OnLoadServerDataRequested(ServerSaveData data, LoadSnapshotOptions options) {
            Signals.Get<RequestLoadCounterDataSignal>().Dispatch(data.counters, options);
        }
    }
}
