/*
 * Runs a ship's tractor beam on the server and mirrors its state to clients through SyncVars whose
 * hooks re-dispatch each change as a signal keyed by the ship's id. Command signals arrive through
 * Commands, which check the ship id and then activate, release or re-range the beam. Initialize
 * must run on the server first: it loads the config, clears the target and starts a
 * once-per-second loop. That loop recomputes range from power and health, spends charges from the
 * inventory and releases the target when charges, resources, its life or range run out. Update
 * moves the synced beam tip toward the target each frame while the beam is active.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Inventory;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.Ship.Inventory;
using VALVATOR.Ship.Systems;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Ship.TractorBeam
{
    public partial class TractorBeamState : NetworkBehaviour
    {
        /// <summary>
        /// Scene references; spawnedObject's Id is both this ship's identity for signal filtering
        /// and the id attached to every outgoing signal.
        /// </summary>
        [SerializeField] private SpawnedObject spawnedObject;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private PowerController powerController;
        [SerializeField] private InventoryState inventoryState;

        /// <summary>
        /// Effective range, recomputed from maxRange scaled by the weaker of power and health.
        /// </summary>
        [Space(10)]
        [SyncVar(hook = nameof(CurrentRangeChangedHook))]
        [SerializeField] private float currentRange;

        [SyncVar(hook = nameof(MaxRangeChangedHook))]
        [SerializeField] private float maxRange;

        /// <summary>
        /// Mirrors the ammo slot's quantity and capacity, copied from inventory change signals on
        /// the server.
        /// </summary>
        [SyncVar(hook = nameof(CurrentAmmoChangedHook))]
        [SerializeField] private int currentAmmo;

        [SyncVar(hook = nameof(MaxAmmoChangedHook))]
        [SerializeField] private int maxAmmo;

        [SyncVar(hook = nameof(FiringWindUpTimeChangedHook))]
        [SerializeField] private float firingWindUpTime = 2f;

        [SyncVar(hook = nameof(FiringCooldownChangedHook))]
        [SerializeField] private float firingCooldown = 6f;

        /// <summary>
        /// Id of the held object, or -1 when none; IsActivated is derived from this value alone.
        /// </summary>
        [SyncVar(hook = nameof(CurrentTargetIdChangedHook))]
        [SerializeField] private int currentTargetId;

        /// <summary>
        /// Beam tip position, computed on the server each frame and synced to clients for drawing.
        /// </summary>
        [Header("Visuals")]
        [SyncVar]
        [SerializeField]
        [ReadOnly]
        private Vector3 frontPoint;

        /// <summary>
        /// Server-side reference to the held object; clients see only currentTargetId.
        /// </summary>
        [Space(10)]
        [SerializeField]
        [ReadOnly]
        private SpawnedObject target;
        /// <summary>
        /// Slow-loop ticks left on the current charge; one tick passes per loop pass, so it counts
        /// down in roughly seconds.
        /// </summary>
        [SerializeField]
        [ReadOnly]
        private float timer;

        // Shared visual timing with client
        private Transform _targetTransform;
        /// <summary>
        /// Last known target position, kept so the tip still has an end point if the target
        /// transform disappears.
        /// </summary>
        private Vector3 _targetTransformPosition;
        private Transform _launchPoint;
        private Vector3 _launchPointPosition;
        /// <summary>
        /// Time the beam was fired, used to animate the tip from launch point to target over
        /// TravelTime seconds.
        /// </summary>
        private float _launchTime;
        private const float TravelTime = 0.2f;

        private const int SlowUpdateInterval = 1000; // in milliseconds
        private const float SlowUpdateDeltaTime = 1f;
        /// <summary>
        /// Frames waited before the first slow-loop pass.
        /// </summary>
        private const int SlowUpdateFrameStagger = 47;
        private const string SystemId = "TractorBeam";
        private const string AmmoId = "TractorBeamCharge";

        private TractorBeamConfig _settings;

        public float MaxRange => maxRange;
        public Vector3 FrontPoint => frontPoint;

        public bool IsActivated => currentTargetId != -1;

        private void Awake()
        {
            // The Cmd methods listen to these signals directly, so a local dispatch is sent to the
            // server as a Command; each one then ignores ids other than this ship's.
            deVoid.Utils.Signals.Get<SetMaxTractorBeamRangeCommandSignal>().AddListener(CmdSetMaxRange);
            deVoid.Utils.Signals.Get<ActivateTractorBeamCommandSignal>().AddListener(CmdActivateTractorBeam);
            deVoid.Utils.Signals.Get<DeactivateTractorBeamCommandSignal>().AddListener(CmdDeactivateTractorBeam);
            deVoid.Utils.Signals.Get<InventoryState.InventorySlotAndItemChangedSignal>().AddListener(OnInventoryChanged);

            // Save and load are answered through signals as well; every listener is removed again
            // in OnDestroy.
            deVoid.Utils.Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            deVoid.Utils.Signals.Get<RequestSaveMaxTractorBeamRangeSignal>().AddListener(OnSaveMaxTractorBeamRangeRequested);
            deVoid.Utils.Signals.Get<RequestLoadMaxTractorBeamRangeSignal>().AddListener(OnLoadMaxTractorBeamRangeRequested);
        }

        private void OnDestroy()
        {
            deVoid.Utils.Signals.Get<SetMaxTractorBeamRangeCommandSignal>().RemoveListener(CmdSetMaxRange);
            deVoid.Utils.Signals.Get<ActivateTractorBeamCommandSignal>().RemoveListener(CmdActivateTractorBeam);
            deVoid.Utils.Signals.Get<DeactivateTractorBeamCommandSignal>().RemoveListener(CmdDeactivateTractorBeam);
            deVoid.Utils.Signals.Get<InventoryState.InventorySlotAndItemChangedSignal>().RemoveListener(OnInventoryChanged);

            deVoid.Utils.Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            deVoid.Utils.Signals.Get<RequestSaveMaxTractorBeamRangeSignal>().RemoveListener(OnSaveMaxTractorBeamRangeRequested);
            deVoid.Utils.Signals.Get<RequestLoadMaxTractorBeamRangeSignal>().RemoveListener(OnLoadMaxTractorBeamRangeRequested);
        }

        /// <summary>
        /// Re-fires each hook with its current value as both old and new, so listeners that arrive
        /// late get the full state for this ship without any value changing.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            CurrentRangeChangedHook(currentRange, currentRange);
            MaxRangeChangedHook(maxRange, maxRange);

            CurrentAmmoChangedHook(currentAmmo, currentAmmo);
            MaxAmmoChangedHook(maxAmmo, maxAmmo);

            CurrentTargetIdChangedHook(currentTargetId, currentTargetId);

            FiringWindUpTimeChangedHook(firingWindUpTime, firingWindUpTime);
            FiringCooldownChangedHook(firingCooldown, firingCooldown);
        }

        /// <summary>
        /// Config must be set here before the loop starts, because OnTimerExpired and
        /// ActivateTractorBeam read durationPerCharge from it.
        /// </summary>
        [Server]
        internal void Initialize(TractorBeamConfig tractorBeamConfig)
        {
            _settings = tractorBeamConfig;

            // Also recomputes currentRange, so range is correct before the first loop pass.
            SetMaxRange(_settings.maxRange);

            firingWindUpTime = _settings.firingWindUpTime;
            firingCooldown = _settings.firingCooldown;

            // Puts currentTargetId at -1; a field left at 0 would read as activated.
            SetTarget(null);

            SlowUpdateAsync().Forget();
        }

        /// <summary>
        /// Only the server moves the tip; clients receive frontPoint through its SyncVar.
        /// </summary>
        private void Update()
        {
            if (!isServer)
            {
                return;
            }

            if (!IsActivated)
            {
                return;
            }

            if (_targetTransform != null)
            {
                _targetTransformPosition = _targetTransform.transform.position;
            }

            // Falls back to this object's own position when no launch point is set.
            _launchPointPosition = _launchPoint != null ? _launchPoint.position : transform.position;

            // Progress reaches 1 after TravelTime seconds, e.g. 0.1 s after launch gives 0.5,
            // placing the tip halfway.
            float progress = Mathf.Clamp01(Time.time - _launchTime) / TravelTime;
            frontPoint = Vector3.Lerp(_launchPointPosition, _targetTransformPosition, progress);
        }

        /// <summary>
        /// Runs until this object is destroyed, because both delays take the destroy token and
        /// cancel the task.
        /// </summary>
        [Server]
        private async UniTaskVoid SlowUpdateAsync()
        {
            var token = this.GetCancellationTokenOnDestroy();

            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: token);

            while (!token.IsCancellationRequested)
            {
                // Range is refreshed first so the range check in HandleChangesInTarget uses this
                // pass's value.
                UpdateCurrentRange();
                UpdateTimer();
                HandleResourceConstraint();
                HandleChangesInTarget();

                await UniTask.Delay(SlowUpdateInterval, cancellationToken: token);
            }
        }

        /// <summary>
        /// Skipped while game time is paused, so charges last only while time runs.
        /// </summary>
        [Server]
        private void UpdateTimer()
        {
            if (!TimeState.TimeRunning)
            {
                return;
            }

            if (target == null)
            {
                return;
            }

            timer--;

            if (timer > 0)
            {
                return;
            }

            OnTimerExpired();
        }

        /// <summary>
        /// Spends one more charge and restarts the countdown, e.g. durationPerCharge 10 gives about
        /// ten more seconds, and releases the beam when none remain.
        /// </summary>
        private void OnTimerExpired()
        {
            if (inventoryState.GetQuantityForItemId(AmmoId) > 0)
            {
                inventoryState.RemoveItems(AmmoId, 1);
                timer = _settings.durationPerCharge;
                return;
            }

            Debug.Log("[TractorBeamState] Deactivating tractor beam because it's out of charges.");
            DeactivateTractorBeam();
        }

        /// <summary>
        /// Releases the beam as soon as either power or health falls below its system's offline
        /// threshold; both must stay at or above it.
        /// </summary>
        [Server]
        private void HandleResourceConstraint()
        {
            if (!TimeState.TimeRunning)
            {
                return;
            }

            if (target == null)
            {
                return;
            }

            var powerPercent = powerController.GetPowerPercentForSystem(SystemId);
            var healthPercent = systemHealthController.GetHealthPercentForSystem(SystemId);

            if (powerPercent >= PowerController.SystemOfflinePercentThreshold && healthPercent >= SystemHealthController.SystemOfflinePercentThreshold)
            {
                return;
            }

            Debug.Log("[TractorBeamState] Deactivating tractor beam  due to insufficient resources.");
            DeactivateTractorBeam();
        }

        /// <summary>
        /// Handles the target going null through Unity's overloaded equality, such as a destroyed
        /// object, by clearing the stale id without sending a release alert.
        /// </summary>
        [Server]
        private void HandleChangesInTarget()
        {
            if (!TimeState.TimeRunning)
            {
                return;
            }

            if (target == null)
            {
                if (currentTargetId != -1)
                {
                    SetTarget(null);
                }

                return;
            }

            if (!target.CharacterHealthState.Alive)
            {
                Debug.Log($"[TractorBeamState] Deactivating tractor beam because {target.CharacterState.CharacterName} is dead.");
                DeactivateTractorBeam();
                return;
            }

            if (IsObjectInRange(target))
            {
                return;
            }

            Debug.Log($"[TractorBeamState] Deactivating tractor beam because {target.CharacterState.CharacterName} is out of tractor beam range.");
            DeactivateTractorBeam();
        }

        /// <summary>
        /// Server-only; the copied values reach clients through the SyncVars, whose hooks then
        /// dispatch the ammo signals.
        /// </summary>
        private void OnInventoryChanged(int targetObjectId, InventorySlotAndItem item)
        {
            if (!isServer)
            {
                return;
            }

            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (item.id != AmmoId)
            {
                return;
            }

            maxAmmo = item.capacity;
            currentAmmo = item.quantity;
        }

        private void CurrentAmmoChangedHook(int oldValue, int newValue)
        {
            deVoid.Utils.Signals.Get<TractorBeamAmmoChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void MaxAmmoChangedHook(int oldValue, int newValue)
        {
            deVoid.Utils.Signals.Get<TractorBeamMaxAmmoChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Example: power 0.8, health 0.5, maxRange 100 gives 0.5 × 100 = 50; out-of-range percents
        /// are clamped to 0..1 first.
        /// </summary>
        [Server]
        private void UpdateCurrentRange()
        {
            var powerPercent = powerController.GetPowerPercentForSystem(SystemId);
            var healthPercent = systemHealthController.GetHealthPercentForSystem(SystemId);

            var resourcePercent = Mathf.Clamp01(Mathf.Min(powerPercent, healthPercent));
            currentRange = Mathf.Clamp(resourcePercent * maxRange, 0, maxRange);
        }

        /// <summary>
        /// Negative values become 0, so range is never negative.
        /// </summary>
        [Server]
        private void SetMaxRange(float newValue)
        {
            maxRange = Mathf.Max(0, newValue);
            UpdateCurrentRange();
        }

        private void CurrentRangeChangedHook(float oldValue, float newValue)
        {
            deVoid.Utils.Signals.Get<CurrentTractorBeamRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Callable by any client with no authority; the payload is JSON holding a single float
        /// value.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMaxRange(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var setTractorBeamRangeCue))
            {
                SetMaxRange(setTractorBeamRangeCue.value);
                return;
            }

            Debug.LogError($"[TractorBeamState] Failed to parse Set Max Tractor Beam Range cue: {data}");
        }

        private void MaxRangeChangedHook(float oldValue, float newValue)
        {
            deVoid.Utils.Signals.Get<MaxTractorBeamRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Rejects null, this ship itself and dead targets by clearing every target field, so
        /// callers must re-check target afterwards.
        /// </summary>
        [Server]
        private void SetTarget(SpawnedObject newTarget)
        {
            if (newTarget == null || newTarget.Id == spawnedObject.Id || !newTarget.CharacterHealthState.Alive)
            {
                target = null;
                _targetTransform = null;
                currentTargetId = -1;
                return;
            }

            target = newTarget;
            currentTargetId = newTarget.Id;

            // Launch time is set on the server and sent to clients in one Rpc, so the tip
            // animation starts from the same moment on both.
            _launchTime = Time.time;
            RpcSetLaunchTime();

            // Prefers the loaded model's parent as the aim point and falls back to the target's
            // root transform.
            CharacterModelLoader modelLoader = target.GetComponentInChildren<CharacterModelLoader>();

            if (modelLoader != null && modelLoader.ModelParent != null)
            {
                _targetTransform = modelLoader.ModelParent;
                return;
            }

            _targetTransform = target.transform;
        }

        [ClientRpc]
        private void RpcSetLaunchTime()
        {
            _launchTime = Time.time;
        }

        private void CurrentTargetIdChangedHook(int oldValue, int newValue)
        {
            deVoid.Utils.Signals.Get<TractorBeamTargetChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Checks run in order: the target exists, a charge is available and it is within
        /// currentRange; each failure logs and changes nothing.
        /// </summary>
        [Server]
        private void ActivateTractorBeam(int targetObjectId)
        {
            var newTarget = SpawnedObject.GetSpawnedObjectById(targetObjectId);
            if (newTarget == null)
            {
                Debug.LogError($"[TractorBeamState] Failed to activate tractor beam: target object (ID: {targetObjectId}) not found.");
                return;
            }

            if (inventoryState.GetQuantityForItemId(AmmoId) <= 0)
            {
                Debug.LogError("[TractorBeamState] Failed to activate tractor beam: no charges available.");
                return;
            }

            if (!IsObjectInRange(newTarget))
            {
                Debug.LogError($"[TractorBeamState] Failed to activate tractor beam: target object (ID: {targetObjectId}) is not in range.");
                return;
            }

            // Switching to a different target first releases the old one, which also resets timer.
            if (target != null && target != newTarget)
            {
                DeactivateTractorBeam();
            }

            SetTarget(newTarget);

            // SetTarget may still refuse the new target, for example when it is dead or is this
            // ship; by then any previous target is already released, and no charge is spent.
            if (target == null)
            {
                return;
            }

            // Activation costs one charge up front and arms the countdown; each expiry then costs
            // another.
            timer = _settings.durationPerCharge;

            // ReSharper disable once Unity.NoNullPropagation
            target.NpcMotionState?.CmdSetBeingTowed(target.Id, spawnedObject, true);

            inventoryState.RemoveItems(AmmoId, 1);

            Cue.CreateAndExecute("Alerts.RegisterEvent", new
            {
                type = SystemId,
                value = $"Tractor Beam engaged on {target.CharacterState.CharacterName}"
            }, spawnedObject.Id);
        }

        /// <summary>
        /// Payload is JSON holding targetId, the id of the object to grab.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdActivateTractorBeam(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<ActivateTractorBeamCue>(data, out var activateTractorBeamCue))
            {
                ActivateTractorBeam(activateTractorBeamCue.targetId);
                return;
            }

            Debug.LogError($"[TractorBeamState] Failed to parse Activate Tractor Beam cue: {data}");
        }

        /// <summary>
        /// Clears timer even when nothing is held, and otherwise stops towing, clears the target
        /// and raises a release alert.
        /// </summary>
        [Server]
        private void DeactivateTractorBeam()
        {
            timer = 0f;

            if (target == null)
            {
                return; // Already deactivated
            }

            target.NpcMotionState?.CmdSetBeingTowed(target.Id, null, false);

            SetTarget(null);

            Cue.CreateAndExecute("Alerts.RegisterEvent", new
            {
                type = SystemId,
                value = "Tractor Beam released"
            }, spawnedObject.Id);
        }

        [Command(requiresAuthority = false)]
        private void CmdDeactivateTractorBeam(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            DeactivateTractorBeam();
        }

        private void FiringWindUpTimeChangedHook(float oldValue, float newValue)
        {
            deVoid.Utils.Signals.Get<ActivateTractorBeamWindUpChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void FiringCooldownChangedHook(float oldValue, float newValue)
        {
            deVoid.Utils.Signals.Get<ActivateTractorBeamCooldownChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Compares squared values to skip a square root, e.g. range 50 against a distance of 40
        /// tests 1600 &lt;= 2500, which is in range.
        /// </summary>
        private bool IsObjectInRange(SpawnedObject objectInQuestion)
        {
            if (objectInQuestion == null)
            {
                return false;
            }

            var distance = (spawnedObject.transform.position - objectInQuestion.transform.position).sqrMagnitude;
            return distance <= currentRange * currentRange;
        }

        /// <summary>
        /// Save answers with maxRange only; currentRange is rebuilt from resources afterwards.
        /// </summary>
        private void OnSaveMaxTractorBeamRangeRequested(Action<float> callback)
        {
            callback(maxRange);
        }

        /// <summary>
        /// Applies loaded range only on the server and only for snapshots flagged as the player
        /// ship.
        /// </summary>
        private void OnLoadMaxTractorBeamRangeRequested(float value, LoadSnapshotOptions options)
        {
            if (!isServer)
            {
                return;
            }

            if (!options.playerShip)
            {
                return;
            }

            SetMaxRange(value);
        }

        /// <summary>
        /// JSON shape of the activate cue payload.
        /// </summary>
        [Serializable]
        public class ActivateTractorBeamCue
        {
            public int targetId;
        }
    }
}
