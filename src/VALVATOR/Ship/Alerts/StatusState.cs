/*
 * Keeps one networked status string per spawned object and links it to the global signal bus. Set
 * and refresh signals carry an object id, and only the instance whose spawned object matches acts
 * on them. The server writes the synced field, and its hook rebroadcasts the text with the
 * object's id. Listeners are added in Awake and removed in OnDestroy.
 */
using Mirror;
using UnityEngine;
using Template.Scripts.Utilities;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;

namespace VALVATOR.Ship.Alerts
{
    public partial class StatusState : NetworkBehaviour
    {
        [SerializeField]
        private IdentifiableObject spawnedObject;

        /// <summary>
        /// The hook runs when the synced value changes; RefreshHooks also calls it directly to
        /// re-send the current text unchanged.
        /// </summary>
        [SyncVar(hook = nameof(StatusChangedHook))]
        [SerializeField, ReadOnly]
        private string status;
        
        void Awake()
        {
            // Each listener added here must be removed in OnDestroy with the same delegate, or
            // destroyed instances would still be called.
            Signals.Get<SetStatusTextCommandSignal>().AddListener(CmdSetStatusText);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveStatusSignal>().AddListener(OnSaveStatusRequested);
            Signals.Get<RequestLoadStatusSignal>().AddListener(OnLoadStatusRequested);
        }
        
        void OnDestroy()
        {
            Signals.Get<SetStatusTextCommandSignal>().RemoveListener(CmdSetStatusText);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveStatusSignal>().RemoveListener(OnSaveStatusRequested);
            Signals.Get<RequestLoadStatusSignal>().RemoveListener(OnLoadStatusRequested);
        }
        
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            StatusChangedHook(status, status);
        }
        
        [Server]
        private void SetStatus(string value)
        {
            status = value;
        }

        /// <summary>
        /// With requiresAuthority false, any client can invoke this without owning the object.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetStatusText(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            // For now we're gonna use Json properties to read the incoming values.
            if (JsonHelper.TryDeserializeObject(data, out Scripting.MultipurposeStringValueCue cue))
            {
                // Null or empty values are skipped, so a cue cannot clear the status.
                if (string.IsNullOrEmpty(cue.value) == false)
                    SetStatus(cue.value);
            }
            else Debug.LogError($"[StatusState] Failed to parse Set Status Text cue: {data}");
        }

        private void StatusChangedHook(string oldValue, string newValue)
        {
            Signals.Get<StatusTextChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// This signal has no id filter, so the callback runs once per live instance.
        /// </summary>
        private void OnSaveStatusRequested(System.Action<string> callback)
        {
            callback(status);
        }

        private void OnLoadStatusRequested(string value, CoreTypes.Saving.LoadSnapshotOptions options)
        {
            // Only the server applies loaded values, and only for player-ship snapshots.
            if (!isServer) return;
            if (!options.playerShip) return;
            
            SetStatus(value);
        }
    }
}
