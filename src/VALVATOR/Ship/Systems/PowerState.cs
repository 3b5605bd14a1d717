/*
 * Holds the networked reactor state of one spawned ship object and passes signal-based power
 * commands to its PowerController. Every signal handler registered in Awake gets a target object
 * id and returns early unless it matches spawnedObject, so each instance can listen on the same
 * global signals. Command handlers parse a JSON cue and forward it to the controller. The
 * server-only Set methods write SyncVars, and their hooks re-dispatch change signals tagged with
 * the object id. Save requests are forwarded as they come, while load requests are applied only on
 * the server.
 */
using System;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

using VALVATOR.Scripting;

namespace VALVATOR.Ship.Systems {
    public partial class PowerState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id is both the filter for incoming signals and the key sent out with every change
        /// signal.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private PowerController powerController;

        
        
        /// <summary>
        /// Range only limits editing in the inspector; SetReactorTemperature stores whatever value
        /// it is given.
        /// </summary>
        [ReadOnly, Range(0, 100), SerializeField, SyncVar(hook = nameof(ReactorTemperatureChangedHook))] private float reactorTemperature = 0f;
        [ReadOnly, SerializeField, SyncVar(hook = nameof(BlowoutChangedHook))] private bool blownOut = false;
        [ReadOnly, SerializeField, SyncVar(hook = nameof(ShowBlowoutWarningChangedHook))] private bool showBlowoutWarning = false;
        [ReadOnly, SerializeField, SyncVar(hook = nameof(BlowoutWarningSecondsChangedHook))] private float blowoutWarningSeconds = 0f;
        [ReadOnly, SerializeField, SyncVar(hook = nameof(BlowoutNameChangedHook))] private string blowoutName;

        private void Awake()
        {
            // Each listener added here is removed in OnDestroy, so a destroyed component is not
            // left registered on the shared signal hub.
            Signals.Get<SetSystemPowerCommandSignal>().AddListener(CmdSetSystemPowerLevel);
            Signals.Get<ModifySystemPowerCommandSignal>().AddListener(CmdModifySystemPowerLevel);
            Signals.Get<SetReactorTemperatureCommandSignal>().AddListener(CmdSetReactorTemperature);
            Signals.Get<BlowoutReactorCommandSignal>().AddListener(CmdBlowoutReactor);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSavePowerDataSignal>().AddListener(OnSavePowerDataRequested);
            Signals.Get<RequestLoadPowerDataSignal>().AddListener(OnLoadPowerDataRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<SetSystemPowerCommandSignal>().RemoveListener(CmdSetSystemPowerLevel);
            Signals.Get<ModifySystemPowerCommandSignal>().RemoveListener(CmdModifySystemPowerLevel);
            Signals.Get<SetReactorTemperatureCommandSignal>().RemoveListener(CmdSetReactorTemperature);
            Signals.Get<BlowoutReactorCommandSignal>().RemoveListener(CmdBlowoutReactor);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSavePowerDataSignal>().RemoveListener(OnSavePowerDataRequested);
            Signals.Get<RequestLoadPowerDataSignal>().RemoveListener(OnLoadPowerDataRequested);
        }

        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            // Passing the current value as both old and new fires each hook with no real change,
            // so listeners get every current value again for this object.
            ReactorTemperatureChangedHook(reactorTemperature, reactorTemperature);
            BlowoutChangedHook(blownOut, blownOut);
            ShowBlowoutWarningChangedHook(showBlowoutWarning, showBlowoutWarning);
            BlowoutWarningSecondsChangedHook(blowoutWarningSeconds, blowoutWarningSeconds);
            BlowoutNameChangedHook(blowoutName, blowoutName);
        }
        
        [Server]
        internal void SetReactorTemperature(float value) {
            reactorTemperature = value;
        }
        
        [Serializable]
        public class SetOrModifySystemPowerLevelCue {
            public string system;
            public float value;        
        }
        
        /// <summary>
        /// requiresAuthority=false lets a client that does not own this object still send the
        /// command.
        /// </summary>
        [Command(requiresAuthority=false)]
        // ReSharper disable Unity.PerformanceAnalysis
        private void CmdSetReactorTemperature(int targetObjectId, string data) {
            if (spawnedObject.Id != targetObjectId) return;

            // If the data does not parse, the raw string is logged and nothing is changed.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue)) {
                powerController.SetReactorTemperature(cue.value);
            }
            else {
                Debug.LogError("[PowerState] Failed to parse Set Reactor Temperature cue: " + data);
            }
        }

        private void ReactorTemperatureChangedHook(float oldValue, float newValue) {
            Signals.Get<ReactorTemperatureChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Command(requiresAuthority=false)]
        // ReSharper disable Unity.PerformanceAnalysis
        private void CmdSetSystemPowerLevel(int targetObjectId, string data) {
            if (spawnedObject.Id != targetObjectId) return;

            // The cue names a system and a value; the Set and Modify handlers differ only in which
            // controller method gets them.
            if (JsonHelper.TryDeserializeObject(data, out SetOrModifySystemPowerLevelCue cue)) {
                powerController.SetSystemPowerLevel(cue.system, cue.value);
            }
            else {
                Debug.LogError("[PowerState] Failed to parse Set System Power Level cue: " + data);
            }
        }
        
        [Command(requiresAuthority=false)]
        // ReSharper disable Unity.PerformanceAnalysis
        private void CmdModifySystemPowerLevel(int targetObjectId, string data) {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out SetOrModifySystemPowerLevelCue cue)) {
                powerController.ModifySystemPowerLevel(cue.system, cue.value);
            }
            else {
                Debug.LogError("[PowerState] Failed to parse Modify System Power Level cue: " + data);
            }
        }

        [Server] internal void SetReactorBlowout(bool value) {
            // The non-short-circuit & still acts as a plain logical AND on bools. The check must
            // run before the assignment below so it sees the old value. For example, false to true
            // raises one alert, but true to true raises none. The alert text uses blowoutName as
            // it stands at the time of the call.
            if (!blownOut & value) // becomes true
                Cue.CreateAndExecute("Alerts.RegisterEvent", new Alerts.AlertsState.RegisterEventCue { type = "Alert", value = "Reactor " + blowoutName }, spawnedObject.Id);
            
            blownOut = value ;
        }
        
        [Command(requiresAuthority=false)]
        // ReSharper disable Unity.PerformanceAnalysis
        private void CmdBlowoutReactor(int targetObjectId) {
            if (spawnedObject.Id != targetObjectId) return;

            // Always passes true, so this command can trigger a blowout but never clear one.
            powerController.BlowoutReactor(true);
        }

        private void BlowoutChangedHook(bool oldValue, bool newValue) {
            Signals.Get<ReactorBlowoutChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server] internal void SetBlowoutWarning(bool value) {
            // Same edge check as the blowout flag: the alert is registered only when the warning
            // goes from hidden to shown.
            if (!showBlowoutWarning & value) // becomes true
                Cue.CreateAndExecute("Alerts.RegisterEvent", new Alerts.AlertsState.RegisterEventCue { type = "Alert", value = "Reactor Temperature Critical" }, spawnedObject.Id);
            
            showBlowoutWarning = value ;
        }

        internal void ShowBlowoutWarningChangedHook(bool oldValue, bool newValue) {
            Signals.Get<ReactorShowBlowoutWarningChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// Stored as given, with no clamping or rounding before it is synced.
        /// </summary>
        [Server] internal void SetBlowoutWarningSeconds(float value) {
            blowoutWarningSeconds = value;
        }

        internal void BlowoutWarningSecondsChangedHook(float oldValue, float newValue) {
            Signals.Get<ReactorBlowoutWarningSecondsChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// Setting the name does not change an alert that was already raised, because that text was
        /// built when the blowout started.
        /// </summary>
        [Server] internal void SetBlowoutName(string value) {
            blowoutName = value;
        }

        internal void BlowoutNameChangedHook(string oldValue, string newValue) {
            Signals.Get<ReactorBlowoutNameChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// This runs on server and clients alike; the callback is handed straight to the
        /// controller.
        /// </summary>
        private void OnSavePowerDataRequested(Action<PowerSaveData> callback) {
            powerController.OnSavePowerDataRequested(callback);
        }
        
        private void OnLoadPowerDataRequested(PowerSaveData data, LoadSnapshotOptions options) {
            // Clients ignore the load request, so only the server applies the snapshot.
            if (!isServer) return;
            powerController.OnLoadPowerDataRequested(data, options);
        }
    }
}
