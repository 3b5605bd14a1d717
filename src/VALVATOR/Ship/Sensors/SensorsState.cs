/*
 * Holds a ship's sensor settings as Mirror SyncVars and keeps them in step across the network.
 * Commands arrive as global signals wired in Awake. Each handler drops calls meant for another
 * ship's id, parses a JSON cue and calls a server-only setter, and the SyncVar hooks then
 * rebroadcast the new value as change signals. After Initialize on the server, two loops run until
 * the object is destroyed. One recomputes current range from power and health, and the other
 * periodically identifies one random unidentified object within range when nobody is logged into
 * the sensors module.
 */
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.Ship.CrewStations;
using VALVATOR.Ship.Systems;
using ExtensionMethods;
using Mirror;
using System.Collections.Generic;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Ship.Sensors
{
    public partial class SensorsState : NetworkBehaviour
    {
        /// <summary>
        /// Written only by UpdateCurrentSensorRange on the server; it is derived from
        /// maxSensorRange and the power and health percentages, never set directly by a command.
        /// </summary>
        [SyncVar(hook = nameof(CurrentSensorRangeChangedHook))]
        [SerializeField] private float currentSensorRange;
        
        [SyncVar(hook = nameof(MaxSensorRangeChangedHook))]
        [SerializeField] private float maxSensorRange;
        
        /// <summary>
        /// -1 means no target; OnCrewStationLoggedInChanged resets to this value when the sensors
        /// station is left empty.
        /// </summary>
        [SyncVar(hook = nameof(CurrentSensorTargetIdChangedHook))]
        [SerializeField] private int currentSensorTargetId = -1;
        
        [SyncVar(hook = nameof(HighlightTargetOnViewscreenChangedHook))]
        [SerializeField] private bool highlightTargetOnViewscreen;
        
        [SyncVar(hook = nameof(BlipVisibilityChangedHook))]
        [SerializeField] private bool blipVisibility;

        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private PowerController powerController;
        [SerializeField] private CrewStationState crewStationState;
        
        /// <summary>
        /// Milliseconds between current-range recomputations.
        /// </summary>
        private const int SlowUpdateInterval = 1000;
        /// <summary>
        /// Frames the slow-update loop waits before its first pass.
        /// </summary>
        private const int SlowUpdateFrameStagger = 29;

        // cache
        private SensorsConfig _settings;
        /// <summary>
        /// ModuleId is checked against crew station logins, while SystemId keys the power and
        /// health lookups.
        /// </summary>
        private const string ModuleId = "Sensors";
        private const string SystemId = "Sensors";
        
        /// <summary>
        /// Reused buffer of in-range unidentified objects, cleared at the start of every
        /// AutoIdentify pass instead of allocated each time.
        /// </summary>
        private readonly List<SpawnedObject> _autoIdentifyTargets = new();
        
        public float MaxSensorRange => maxSensorRange;
        public float CurrentSensorTargetId => currentSensorTargetId;
        public bool HighlightTargetOnViewscreen => highlightTargetOnViewscreen;
        public bool BlipVisibility => blipVisibility;
        
        /// <summary>
        /// Signals are looked up globally, so every SensorsState receives every dispatch; handlers
        /// filter by spawnedObject.Id. OnDestroy removes exactly this set of listeners so a
        /// destroyed component is not called again.
        /// </summary>
        private void Awake()
        {
            Signals.Get<SetMaxSensorRangeCommandSignal>().AddListener(CmdSetMaxSensorRange);
            Signals.Get<SetSensorsCurrentTargetIdCommandSignal>().AddListener(CmdSetCurrentSensorTargetId);
            Signals.Get<SetHighlightSensorsTargetOnViewscreenCommandSignal>().AddListener(CmdHighlightTargetOnViewscreen);
            Signals.Get<SetSensorBlipVisibilityCommandSignal>().AddListener(CmdSetBlipVisibility);
            Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnCrewStationLoggedInChanged);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveMaxSensorRangeSignal>().AddListener(OnSaveMaxSensorsRangeRequested);
            Signals.Get<RequestLoadMaxSensorRangeSignal>().AddListener(OnLoadMaxSensorsRangeRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<SetMaxSensorRangeCommandSignal>().RemoveListener(CmdSetMaxSensorRange);
            Signals.Get<SetSensorsCurrentTargetIdCommandSignal>().RemoveListener(CmdSetCurrentSensorTargetId);
            Signals.Get<SetHighlightSensorsTargetOnViewscreenCommandSignal>().RemoveListener(CmdHighlightTargetOnViewscreen);
            Signals.Get<SetSensorBlipVisibilityCommandSignal>().RemoveListener(CmdSetBlipVisibility);
            Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnCrewStationLoggedInChanged);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveMaxSensorRangeSignal>().RemoveListener(OnSaveMaxSensorsRangeRequested);
            Signals.Get<RequestLoadMaxSensorRangeSignal>().RemoveListener(OnLoadMaxSensorsRangeRequested);
        }
        
        /// <summary>
        /// Passes each current value as both old and new, so listeners receive the present state
        /// even though nothing changed.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            CurrentSensorRangeChangedHook(currentSensorRange, currentSensorRange);
            MaxSensorRangeChangedHook(maxSensorRange, maxSensorRange);
            CurrentSensorTargetIdChangedHook(currentSensorTargetId, currentSensorTargetId);
            HighlightTargetOnViewscreenChangedHook(highlightTargetOnViewscreen, highlightTargetOnViewscreen);
            BlipVisibilityChangedHook(blipVisibility, blipVisibility);
        }
        
        /// <summary>
        /// _settings must be assigned before the loops start because AutoIdentifyAsync reads the
        /// interval from it. SetMaxSensorRange also recomputes current range, so it is valid before
        /// the slow loop's first pass.
        /// </summary>
        [Server]
        internal void Initialize(SensorsConfig sensorsConfig)
        {
            _settings = sensorsConfig;
            SetMaxSensorRange(_settings.maxSensorRange);
            SetBlipVisibility(true);

            SlowUpdateAsync().Forget();
            AutoIdentifyAsync().Forget();
        }
        
        [Server]
        private async UniTaskVoid SlowUpdateAsync()
        {
            // Cancelled when this component is destroyed; a cancelled UniTask.Delay throws and
            // ends the loop, while the while-condition covers cancellation between passes.
            var cancellationToken = this.GetCancellationTokenOnDestroy();

            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: cancellationToken);

            while (cancellationToken.IsCancellationRequested == false)
            {
                UpdateCurrentSensorRange();
                await UniTask.Delay(SlowUpdateInterval, cancellationToken: cancellationToken);
            }
        }
        
        [Server]
        private void UpdateCurrentSensorRange()
        {
            var power = powerController.GetPowerPercentForSystem(SystemId);
            var health = systemHealthController.GetHealthPercentForSystem(SystemId);
            // The weaker of power and health limits range. For example, power 0.8, health 0.5 and
            // max 1000 give min 0.5 and so 500; clamping keeps out-of-range percentages from
            // producing negative or oversized values.
            var healthPercent = Mathf.Clamp01(Mathf.Min(power, health));
            currentSensorRange = Mathf.Clamp(healthPercent * maxSensorRange, 0, maxSensorRange);
        }
        
        [Server]
        private async UniTaskVoid AutoIdentifyAsync()
        {
            var cancellationToken = this.GetCancellationTokenOnDestroy();

            while (cancellationToken.IsCancellationRequested == false)
            {
                // The configured interval is in seconds and is converted to milliseconds, so 2.5
                // becomes 2500. The wait comes before each pass, so the first identification
                // happens one full interval after Initialize.
                await UniTask.Delay(Mathf.RoundToInt(_settings.automaticIdentifyInterval * 1000), 
                    cancellationToken: cancellationToken);
                AutoIdentify();
            }
        }
        
        [Server]
        private void AutoIdentify()
        {
            // Auto-identification pauses while game time is stopped. It also pauses while crew are
            // logged into the sensors module, or while sensor power or health is below the
            // system-offline threshold.
            if (!TimeState.TimeRunning) return;
            
            if (crewStationState.IsModuleLoggedIn(ModuleId)) return;
            if (powerController.GetPowerPercentForSystem(SystemId) < PowerController.SystemOfflinePercentThreshold) return;
            if (systemHealthController.GetHealthPercentForSystem(SystemId) < SystemHealthController.SystemOfflinePercentThreshold) return;
            
            _autoIdentifyTargets.Clear();
            // Squared distances avoid a square root. With range 100, sqrRange is 10000, and an
            // object offset by (60, 80, 0) has sqrMagnitude 10000, which is not greater, so
            // objects exactly on the boundary count as in range.
            var sqrRange = currentSensorRange * currentSensorRange;
            foreach (SpawnedObject e in SpawnedObject.AllSpawnedObjects)
            {
                // Objects already identified by this ship are skipped, so repeated passes only
                // ever add new identifications.
                if (e.CharacterState.IdentifiedBy.Contains(spawnedObject.Id)) continue;
                var distance = e.transform.position - transform.position;
                if (distance.sqrMagnitude > sqrRange) continue;
                _autoIdentifyTargets.Add(e);
            }

            if (_autoIdentifyTargets.Count == 0) return;

            // Only one random candidate is identified per pass, so clearing several objects takes
            // several intervals. The cue marks this ship's id as having identified the chosen
            // object.
            var enemy = _autoIdentifyTargets.GetRandomItem();
            Cue.CreateAndExecute("Character.SetIdentifiedBy", new { id = spawnedObject.Id, value = true }, enemy.Id);
        }
        
        [Server]
        private void SetMaxSensorRange(float newValue)
        {
            // Negative input is clamped to 0, and current range is recomputed at once so it never
            // lags above a lowered maximum until the next slow pass.
            maxSensorRange = Mathf.Max(0, newValue);
            UpdateCurrentSensorRange();
        }
        
        private void CurrentSensorRangeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CurrentSensorRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// requiresAuthority is false, so any client may invoke this; the id check discards calls
        /// aimed at other ships. On a parse failure the error is logged and state is left
        /// unchanged.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMaxSensorRange(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue))
            {
                SetMaxSensorRange(cue.value);
            }
            else
            {
                Debug.LogError($"[SensorsState] Failed to parse Set Max Sensor Range cue: {data}");
            }
        }

        private void MaxSensorRangeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<MaxSensorRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Server]
        private void SetCurrentSensorTargetId(int newValue)
        {
            // Assigning the SyncVar on the server replicates it, and
            // CurrentSensorTargetIdChangedHook then dispatches the change signal.
            currentSensorTargetId = newValue;
        }
        
        /// <summary>
        /// Same pattern as CmdSetMaxSensorRange, but the cue carries an int target id; no check is
        /// made here that the id refers to an existing object.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetCurrentSensorTargetId(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeIntValueCue cue))
            {
                SetCurrentSensorTargetId(cue.value);
            }
            else
            {
                Debug.LogError($"[SensorsState] Failed to parse Set Current Sensor Target ID cue: {data}");
            }
        }
        
        private void CurrentSensorTargetIdChangedHook(int oldValue, int newValue)
        {
            Signals.Get<SensorsCurrentTargetIdChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Server]
        private void SetHighlightTargetOnViewscreen(bool newValue)
        {
            highlightTargetOnViewscreen = newValue;
        }
        
        /// <summary>
        /// Same id filter and parse-or-log handling, with a bool cue deciding whether the target is
        /// highlighted on the viewscreen.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdHighlightTargetOnViewscreen(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                SetHighlightTargetOnViewscreen(cue.value);
            }
            else
            {
                Debug.LogError($"[SensorsState] Failed to parse Highlight Sensor Target On Viewscreen cue: {data}");
            }
        }
        
        private void HighlightTargetOnViewscreenChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Server]
        private void SetBlipVisibility(bool newValue)
        {
            blipVisibility = newValue;
        }
        
        /// <summary>
        /// Same id filter and parse-or-log handling, with a bool cue toggling blip visibility;
        /// Initialize starts it as true.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetBlipVisibility(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                SetBlipVisibility(cue.value);
            }
            else
            {
                Debug.LogError($"[SensorsState] Failed to parse Set Sensor Blip Visibility cue: {data}");
            }
        }
        
        private void BlipVisibilityChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<SensorBlipVisibilityChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// Reacts only to logouts on this ship while a target is set. The target is cleared only if
        /// nobody is still logged into the sensors module, so one crew member leaving does not drop
        /// the target while another remains.
        /// </summary>
        private void OnCrewStationLoggedInChanged(int targetObjectId, string crewName, bool value)
        {
            if (targetObjectId != spawnedObject.Id) return;
            if (value) return;
            if (currentSensorTargetId == -1) return;
            if (!crewStationState.IsModuleLoggedIn(ModuleId))
            {
                SetCurrentSensorTargetId(-1);
            }
        }
        
        /// <summary>
        /// The requester passes a callback that receives the current max range, so the value is
        /// read at save time.
        /// </summary>
        private void OnSaveMaxSensorsRangeRequested(System.Action<float> callback)
        {
            callback(maxSensorRange);
        }
        
        /// <summary>
        /// Applies only on the server and only for snapshots flagged as the player ship.
        /// SetMaxSensorRange clamps the loaded value and recomputes current range.
        /// </summary>
        private void OnLoadMaxSensorsRangeRequested(float value, LoadSnapshotOptions options)
        {
            if (!isServer) return;
            
            if (!options.playerShip) return;
            
            SetMaxSensorRange(value);
        }
    }
}
