/*
 * Holds a networked flag for whether time is running. The server owns the value as a SyncVar.
 * Clients ask for a change through SetTimeRunningCommandSignal, which reaches a no-authority
 * command that parses a JSON bool cue. Each change goes out as TimeRunningChangedSignal from the
 * hook, and RefreshHookSignal sends the current value again on demand.
 */
using UnityEngine;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;

namespace VALVATOR.Setup
{
    public partial class TimeState : NetworkBehaviour
    {
        private static TimeState Instance { get; set; }
        /// <summary>
        /// Unity's overloaded null check treats a destroyed instance as null, so this reads false
        /// before any Awake and after destruction.
        /// </summary>
        public static bool TimeRunning => Instance != null && Instance.timeRunning;

        [SyncVar(hook = nameof(TimeRunningChangedHook))]
        [SerializeField] private bool timeRunning = true;

        private void Awake()
        {
            Instance = this;
            Signals.Get<SetTimeRunningCommandSignal>().AddListener(CmdSetTimeRunning);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        private void OnDestroy()
        {
            Signals.Get<SetTimeRunningCommandSignal>().RemoveListener(CmdSetTimeRunning);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }
        
        public override void OnStartServer()
        {
            base.OnStartServer();
            // Each server start resets the flag to running, whatever value was serialized; writing
            // through NetworktimeRunning rather than the field lets Mirror sync the value and run
            // the hook.
            NetworktimeRunning = true;
        }
        
        private void RefreshHooks(int targetObjectId)
        {
            // Passes the current value as both old and new, so listeners get the present state
            // even without a change.
            TimeRunningChangedHook(timeRunning, timeRunning);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetTimeRunning(string data)
        {
            // Invalid JSON leaves the flag unchanged and only logs an error on the server.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                NetworktimeRunning = cue.value;
                return;
            }

            Debug.LogError("[TimeController] Failed to parse Set Time Running cue: " + data);
        }

        private void TimeRunningChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<TimeRunningChangedSignal>().Dispatch(newValue);
        }
    }
}
