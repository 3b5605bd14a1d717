/*
 * Holds a ship's networked helm state: throttle, steering axes, Fd overrides, boost, hyperspace
 * and reorienting, driven by signal listeners registered in Awake and removed in OnDestroy.
 * Incoming commands drop requests whose target id differs from spawnedObject.Id, clamp the value
 * and write a SyncVar. The SyncVar hooks then rebroadcast the change as a signal or record
 * interpolation endpoints through UpdateAxis, and Update lerps each steering pair toward its
 * latest value and caps its length at 1. On the server, Start loads the helm config and starts a
 * heartbeat loop that zeroes stale input. SpeedModifier combines throttle, engine power and
 * health, boost and hyperspace into one speed factor.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.NPCs;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.Ship.CrewStations;
using VALVATOR.Ship.Systems;
using VALVATOR.Utilities;
using VALVATOR.Weapons;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Motion
{
    public partial class HelmState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id filters incoming commands and tags outgoing signals and sound cues; Update does
        /// nothing while it is null or its Id is negative.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;

        /// <summary>
        /// Supplies the saved position and yaw in OnSaveHelmDataRequested.
        /// </summary>
        [SerializeField] private Transform horizontalTransform;

        /// <summary>
        /// Supplies the saved pitch from its local x rotation.
        /// </summary>
        [SerializeField] private Transform verticalTransform;

        /// <summary>
        /// Queried together with powerController in ClampThrottle for the "Engines" system.
        /// </summary>
        [SerializeField] private SystemHealthController systemHealthController;

        [SerializeField] private PowerController powerController;

        /// <summary>
        /// The heartbeat forces helm throttle to 0 on each tick while the "Navigation" module is
        /// not logged in here.
        /// </summary>
        [SerializeField] private CrewStationState crewStationState;

        /// <summary>
        /// Receives every currentSpeed change through CurrentSpeedHook.
        /// </summary>
        [SerializeField] private CharacterModelLoader characterModelLoader;

        /// <summary>
        /// Clamped to 0..1 on write; drives speed only while fdThrottleOverride is false, and then
        /// only up to maxConstrainedThrottle.
        /// </summary>
        [Header("Speed")]
        [SyncVar(hook = nameof(HelmThrottleHook))]
        [SerializeField]
        [ReadOnly]
        [Range(0f, 1f)]
        private float helmThrottle;

        /// <summary>
        /// Rewritten by ClampThrottle on every SpeedModifier read, so it follows power and health
        /// changes without any command.
        /// </summary>
        [SyncVar(hook = nameof(MaxConstrainedThrottleHook))]
        [SerializeField]
        [ReadOnly]
        [Range(0f, 1f)]
        private float maxConstrainedThrottle;

        /// <summary>
        /// When true, fdThrottle replaces helmThrottle in SpeedModifier and only Fd throttle
        /// changes play sounds.
        /// </summary>
        [SyncVar(hook = nameof(FdThrottleOverrideHook))]
        [SerializeField]
        [ReadOnly]
        private bool fdThrottleOverride;

        [SyncVar(hook = nameof(FdThrottleHook))]
        [SerializeField]
        [ReadOnly]
        [Range(0f, 1f)]
        private float fdThrottle;

        /// <summary>
        /// Written only through OnSpeedChanged on the server.
        /// </summary>
        [SyncVar(hook = nameof(CurrentSpeedHook))]
        [SerializeField]
        [ReadOnly]
        [Range(0f, 1f)]
        private float currentSpeed;

        [SyncVar(hook = nameof(BoostingHook))]
        [SerializeField]
        [ReadOnly]
        private bool boosting;

        [SerializeField] [ReadOnly] private float enterHyperspaceTime = -10f;

        [SerializeField] [ReadOnly] private bool inHyperspace;

        /// <summary>
        /// Returned as the whole speed modifier while in hyperspace and time is running, ignoring
        /// throttle and boost.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float inHyperspaceSpeed = 0.05f;

        /// <summary>
        /// Bounds for the requested boost length, e.g. 30 becomes 20 and 0.5 becomes 1.
        /// </summary>
        private const float MinBoostDuration = 1f;
        private const float MaxBoostDuration = 20f;

        [Header("Steering (Raw)")]
        [SyncVar(hook = nameof(HelmHorizontalHook))]
        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float helmHorizontal;

        [SyncVar(hook = nameof(HelmVerticalHook))]
        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float helmVertical;

        /// <summary>
        /// Selects whether Horizontal and Vertical expose the smoothed Fd pair or the smoothed helm
        /// pair.
        /// </summary>
        [SyncVar(hook = nameof(FdSteeringOverrideHook))]
        [SerializeField]
        [ReadOnly]
        private bool fdSteeringOverride;

        [SyncVar(hook = nameof(FdHorizontalHook))]
        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float fdHorizontal;

        [SyncVar(hook = nameof(FdVerticalHook))]
        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float fdVertical;

        /// <summary>
        /// Seconds that reorienting stays true; Reorient converts it to milliseconds.
        /// </summary>
        [SerializeField] private float reorientDuration = 2f;

        [Header("Reorienting")]
        [SerializeField]
        [ReadOnly]
        private bool reorienting;

        [Header("Navigation Guidance")]
        [SerializeField] private string guidanceWeaponId = "NavigationGuidance";

        private const string ModuleId = "Navigation";
        /// <summary>
        /// A deceleration that ends below this throttle plays the full "Decelerate" sound instead
        /// of "DecelerateABit".
        /// </summary>
        private const float StopSoundThreshold = 0.1f;
        private const float SoundCooldown = 1f;
        /// <summary>
        /// Assigned only on the server in Start; CalculateSpeedModifier reads boostBonus from it.
        /// </summary>
        private HelmConfig _settings;
        /// <summary>
        /// Times the latest input arrived on each axis; the heartbeat compares them against
        /// HeartbeatInterval.
        /// </summary>
        private float _lastSetHelmHorizontalTime;
        private float _lastSetHelmVerticalTime;
        private float _lastFdHorizontalTime;
        private float _lastFdVerticalTime;
        /// <summary>
        /// Starting at -10 lets the first sound play without waiting for the cooldown.
        /// </summary>
        private float _lastSoundTime = -10f;
        private float _lastStopSoundTime = -10f;
        private float _boostDuration;
        /// <summary>
        /// Source of the running boost's timer; it is replaced on each boost command so only the
        /// newest SetBoostingAsync may clear boosting.
        /// </summary>
        private CancellationTokenSource _boostCts;
        private const float HeartbeatInterval = 1f;
        /// <summary>
        /// Far outside any real speed so the first OnSpeedChanged call, Start's call with 0, passes
        /// the change check and writes currentSpeed.
        /// </summary>
        private float _previousSpeed = -1000f;
        private const float DefaultBoostDuration = 10f;
        private const string SystemId = "Engines";

        /// <summary>
        /// Recomputed each frame in UpdateHelmValues from the interpolation state below; never
        /// synced directly.
        /// </summary>
        [Header("Steering (Smoothed)")]
        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float smoothedHelmHorizontal;

        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float smoothedHelmVertical;

        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float smoothedFdHorizontal;

        [SerializeField]
        [ReadOnly]
        [Range(-1f, 1f)]
        private float smoothedFdVertical;

        /// <summary>
        /// Per-axis interpolation state: raw is the latest synced target, start is the previous
        /// target, and the sync time marks when the lerp began.
        /// </summary>
        private float _rawHelmHorizontal;
        private float _rawHelmVertical;
        private float _rawFdHorizontal;
        private float _rawFdVertical;
        private float _startHelmHorizontal;
        private float _startHelmVertical;
        private float _startFdHorizontal;
        private float _startFdVertical;
        private float _lastHelmHorizontalSyncTime;
        private float _lastHelmVerticalSyncTime;
        private float _lastFdHorizontalSyncTime;
        private float _lastFdVerticalSyncTime;

        public float EnterHyperspaceTime => enterHyperspaceTime;
        public bool InHyperspace => inHyperspace;
        public bool Reorienting => reorienting;
        public float ReorientDuration => reorientDuration;
        public event Action OnReorient;
        public event Action<Vector3, float, float> OnSetShipPosition;

        public float Horizontal => fdSteeringOverride ? smoothedFdHorizontal : smoothedHelmHorizontal;
        public float Vertical => fdSteeringOverride ? smoothedFdVertical : smoothedHelmVertical;
        /// <summary>
        /// Recomputed on each read; each read with time running and no hyperspace also rewrites
        /// maxConstrainedThrottle.
        /// </summary>
        public float SpeedModifier => CalculateSpeedModifier();

        private void Awake()
        {
            // Each instance listens to the same global signals, so the id checks inside the
            // handlers choose which ship reacts.
            Signals.Get<SetHelmThrottleCommandSignal>().AddListener(CmdSetHelmThrottle);
            Signals.Get<SetHelmThrottleStringCommandSignal>().AddListener(CmdSetHelmThrottleString);
            Signals.Get<SetHelmHorizontalCommandSignal>().AddListener(CmdSetHelmHorizontal);
            Signals.Get<SetHelmVerticalCommandSignal>().AddListener(CmdSetHelmVertical);
            Signals.Get<SetFdThrottleCommandSignal>().AddListener(CmdSetFdThrottle);
            Signals.Get<SetFdHorizontalCommandSignal>().AddListener(CmdSetFdHorizontal);
            Signals.Get<SetFdVerticalCommandSignal>().AddListener(CmdSetFdVertical);
            Signals.Get<SetFdSteeringOverrideCommandSignal>().AddListener(CmdSetFdSteeringOverride);
            Signals.Get<SetFdThrottleOverrideCommandSignal>().AddListener(CmdSetFdThrottleOverride);
            Signals.Get<SetBoostingCommandSignal>().AddListener(CmdSetBoosting);
            Signals.Get<ReorientCommandSignal>().AddListener(CmdReorient);
            Signals.Get<SetShipPositionCommandSignal>().AddListener(CmdSetShipPosition);
            Signals.Get<ShowGuidanceCommandSignal>().AddListener(CmdShowGuidance);
            Signals.Get<RequestHelmThrottleSignal>().AddListener(OnHelmThrottleRequested);
            Signals.Get<HyperjumpingToChangedSignal>().AddListener(CmdSetHyperjumpingTo);
            Signals.Get<RequestShipSpeedSignal>().AddListener(OnShipSpeedRequested);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveHelmDataSignal>().AddListener(OnSaveHelmDataRequested);
            Signals.Get<RequestLoadHelmDataSignal>().AddListener(OnLoadHelmDataRequested);
        }

        private void Start()
        {
            // Config loading and the heartbeat loop exist only on the server, which owns the
            // SyncVars.
            if (!isServer) return;

            ShipConfig shipConfig = ShipConfigManager.Instance.GetSelectedShipConfig();
            _settings = shipConfig.helm;
            // Because _previousSpeed starts at -1000, this call always writes 0 into currentSpeed.
            OnSpeedChanged(0f);

            // Fire-and-forget; the loop ends when the destroy token is cancelled.
            ProcessHeartbeats().Forget();
        }

        private void OnDestroy()
        {
            // Mirrors Awake exactly so the global signals stop calling into a destroyed component.
            Signals.Get<SetHelmThrottleCommandSignal>().RemoveListener(CmdSetHelmThrottle);
            Signals.Get<SetHelmThrottleStringCommandSignal>().RemoveListener(CmdSetHelmThrottleString);
            Signals.Get<SetHelmHorizontalCommandSignal>().RemoveListener(CmdSetHelmHorizontal);
            Signals.Get<SetHelmVerticalCommandSignal>().RemoveListener(CmdSetHelmVertical);
            Signals.Get<SetFdThrottleCommandSignal>().RemoveListener(CmdSetFdThrottle);
            Signals.Get<SetFdHorizontalCommandSignal>().RemoveListener(CmdSetFdHorizontal);
            Signals.Get<SetFdVerticalCommandSignal>().RemoveListener(CmdSetFdVertical);
            Signals.Get<SetFdSteeringOverrideCommandSignal>().RemoveListener(CmdSetFdSteeringOverride);
            Signals.Get<SetFdThrottleOverrideCommandSignal>().RemoveListener(CmdSetFdThrottleOverride);
            Signals.Get<SetBoostingCommandSignal>().RemoveListener(CmdSetBoosting);
            Signals.Get<ReorientCommandSignal>().RemoveListener(CmdReorient);
            Signals.Get<SetShipPositionCommandSignal>().RemoveListener(CmdSetShipPosition);
            Signals.Get<ShowGuidanceCommandSignal>().RemoveListener(CmdShowGuidance);
            Signals.Get<RequestHelmThrottleSignal>().RemoveListener(OnHelmThrottleRequested);
            Signals.Get<HyperjumpingToChangedSignal>().RemoveListener(CmdSetHyperjumpingTo);
            Signals.Get<RequestShipSpeedSignal>().RemoveListener(OnShipSpeedRequested);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveHelmDataSignal>().RemoveListener(OnSaveHelmDataRequested);
            Signals.Get<RequestLoadHelmDataSignal>().RemoveListener(OnLoadHelmDataRequested);
        }

        /// <summary>
        /// Automatically resets the values back to 0 if they're not updated in a certain interval.
        /// </summary>
        [Server]
        private async UniTaskVoid ProcessHeartbeats()
        {
            // Cancelled when this GameObject is destroyed, ending both the loop and the pending
            // delay.
            CancellationToken destroyCancellationToken = this.GetCancellationTokenOnDestroy();

            while (!destroyCancellationToken.IsCancellationRequested)
            {
                // Because checks run once per second, a value is zeroed between one and two
                // seconds after its last input, e.g. input at 5.0 and ticks at 5.5 and 6.5 zero it
                // at 6.5. The Approximately check avoids rewriting a value that is already 0.
                if (Time.time - _lastSetHelmHorizontalTime > HeartbeatInterval &&
                    !Mathf.Approximately(helmHorizontal, 0f))
                    CmdSetHelmHorizontal(spawnedObject.Id, 0f);

                if (Time.time - _lastSetHelmVerticalTime > HeartbeatInterval &&
                    !Mathf.Approximately(helmVertical, 0f))
                    CmdSetHelmVertical(spawnedObject.Id, 0f);

                if (Time.time - _lastFdHorizontalTime > HeartbeatInterval && !Mathf.Approximately(fdHorizontal, 0f))
                    CmdSetFdHorizontal(spawnedObject.Id, 0f);

                if (Time.time - _lastFdVerticalTime > HeartbeatInterval && !Mathf.Approximately(fdVertical, 0f))
                    CmdSetFdVertical(spawnedObject.Id, 0f);

                // Unlike the axes this has no timeout: throttle is reset to 0 on every tick while
                // nobody is logged in.
                if (!crewStationState.IsModuleLoggedIn(ModuleId)) CmdSetHelmThrottle(spawnedObject.Id, 0f);

                await UniTask.Delay(TimeSpan.FromSeconds(HeartbeatInterval),
                    cancellationToken: destroyCancellationToken);
            }
        }

        /// <summary>
        /// Re-invokes each hook with the current value as both old and new, so listeners and
        /// smoothing state are refreshed without a value change.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;

            HelmThrottleHook(helmThrottle, helmThrottle);
            MaxConstrainedThrottleHook(maxConstrainedThrottle, maxConstrainedThrottle);
            HelmHorizontalHook(helmHorizontal, helmHorizontal);
            HelmVerticalHook(helmVertical, helmVertical);
            FdThrottleHook(fdThrottle, fdThrottle);
            FdHorizontalHook(fdHorizontal, fdHorizontal);
            FdVerticalHook(fdVertical, fdVertical);
            FdSteeringOverrideHook(fdSteeringOverride, fdSteeringOverride);
            FdThrottleOverrideHook(fdThrottleOverride, fdThrottleOverride);
            BoostingHook(boosting, boosting);
            CurrentSpeedHook(currentSpeed, currentSpeed);
        }

        private float CalculateSpeedModifier()
        {
            // While time is stopped only an active Fd throttle moves the ship; helm throttle and
            // boost count as 0.
            if (!TimeState.TimeRunning) return fdThrottleOverride ? fdThrottle : 0f;
            if (inHyperspace) return inHyperspaceSpeed;

            // E.g. helmThrottle 0.8 with power 0.6 and health 0.9 gives 0.6; boosting then adds
            // boostBonus, and the sum is not clamped to 1.
            float baseSpeed = fdThrottleOverride ? fdThrottle : ClampThrottle(helmThrottle);
            if (boosting) baseSpeed += _settings.boostBonus;

            return baseSpeed;
        }

        private float ClampThrottle(float value)
        {
            float powerPercent = powerController.GetPowerPercentForSystem(SystemId);
            float healthPercent = systemHealthController.GetHealthPercentForSystem(SystemId);
            // Writing this SyncVar on the server syncs the cap to clients and fires
            // MaxConstrainedThrottleHook there.
            maxConstrainedThrottle = Mathf.Min(powerPercent, healthPercent);

            return Mathf.Min(maxConstrainedThrottle, value);
        }

        public void OnSpeedChanged(float newCurrentSpeed)
        {
            // Public entry for speed updates; clients ignore it because currentSpeed is
            // server-owned.
            if (!isServer) return;

            // breaking out the return outside of the if statement for easier debugging.
            if (!(Mathf.Abs(newCurrentSpeed - _previousSpeed) > Mathf.Epsilon)) return;

            // Identical values are skipped so the SyncVar is not rewritten and hooks don't fire
            // for no change.
            _previousSpeed = newCurrentSpeed;
            currentSpeed = newCurrentSpeed;
        }

        private void CurrentSpeedHook(float oldValue, float newValue)
        {
            characterModelLoader.OnSpeedChangedHandler?.Invoke(newValue);
        }

        [Server]
        private void HandleSoundEffects(float oldThrottle, float newThrottle)
        {
            // E.g. throttle 0.5 to 0.05 plays "Decelerate", 0.5 to 0.3 plays "DecelerateABit", and
            // equal values play nothing.
            if (newThrottle < oldThrottle)
            {
                if (newThrottle < StopSoundThreshold && Time.time > _lastStopSoundTime + SoundCooldown)
                {
                    PlaySoundEffectById("Decelerate", spawnedObject.Id);
                    // The full deceleration sound stamps both timers, so the next sound of any
                    // kind also waits one SoundCooldown.
                    _lastStopSoundTime = Time.time;
                    _lastSoundTime = Time.time;
                    return;
                }

                if (Time.time > _lastSoundTime + SoundCooldown)
                {
                    PlaySoundEffectById("DecelerateABit", spawnedObject.Id);
                    _lastSoundTime = Time.time;
                }

                return;
            }

            if (newThrottle > oldThrottle && Time.time > _lastSoundTime + SoundCooldown)
            {
                PlaySoundEffectById("Accelerate", spawnedObject.Id);
                _lastSoundTime = Time.time;
            }
        }

        private void PlaySoundEffectById(string soundEffectId, int targetObjectId)
        {
            // Sends an "Audio.PlaySoundEffect" cue whose payload carries the sound id, addressed
            // to the given object id.
            Cue.CreateAndExecute("Audio.PlaySoundEffect",
                new { id = soundEffectId }, targetObjectId);
        }

        private void OnShipSpeedRequested(Action<float> callback)
        {
            // No id filter here, so every listening HelmState invokes the callback with its own
            // speed.
            callback(currentSpeed);
        }

        #region Syncvar Handlers

        #region Throttle

        [Command(requiresAuthority = false)]
        private void CmdSetHelmThrottle(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;

            float oldThrottle = helmThrottle;
            // E.g. 1.3 becomes 1 and -0.2 becomes 0.
            helmThrottle = Mathf.Clamp01(newValue);

            // No sound while Fd controls throttle, since helm throttle is not driving speed, and
            // none when the value did not change.
            if (fdThrottleOverride || Mathf.Approximately(oldThrottle, helmThrottle)) return;

            HandleSoundEffects(oldThrottle, helmThrottle);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetHelmThrottleString(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Expects a JSON payload; on a parse failure the error is logged and the throttle
            // keeps its value.
            if (!JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue))
            {
                Debug.LogError($"[HelmState] Failed to parse the Set Throttle cue: {data}");
                return;
            }

            // Goes through the same command so clamping and sounds apply as for a numeric request.
            CmdSetHelmThrottle(targetObjectId, cue.value);
        }

        private void HelmThrottleHook(float oldValue, float newValue)
        {
            Signals.Get<HelmThrottleChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void OnHelmThrottleRequested(int targetObjectId, Action<int, float> callback)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Replies only for the matching ship with the server's helm throttle, which is
            // unconstrained by power or health.
            callback?.Invoke(spawnedObject.Id, helmThrottle);
        }

        private void MaxConstrainedThrottleHook(float oldValue, float newValue)
        {
            Signals.Get<MaxConstrainedThrottleChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Helm Horizontal/Vertical

        [Command(requiresAuthority = false)]
        private void CmdSetHelmHorizontal(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Stamped before the write so the heartbeat sees this axis as fresh.
            _lastSetHelmHorizontalTime = Time.time;
            helmHorizontal = Mathf.Clamp(newValue, -1f, 1f);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetHelmVertical(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;
            _lastSetHelmVerticalTime = Time.time;
            helmVertical = Mathf.Clamp(newValue, -1f, 1f);
        }

        private void HelmHorizontalHook(float oldValue, float newValue)
        {
            // Starts a new lerp from the previous target toward the new value; UpdateHelmValues
            // performs it.
            UpdateAxis(newValue, ref _lastHelmHorizontalSyncTime, ref _startHelmHorizontal, ref _rawHelmHorizontal,
                -1f, 1f);
        }

        private void HelmVerticalHook(float oldValue, float newValue)
        {
            UpdateAxis(newValue, ref _lastHelmVerticalSyncTime, ref _startHelmVertical, ref _rawHelmVertical,
                -1f, 1f);
        }

        #endregion

        #region Fd

        [Command(requiresAuthority = false)]
        private void CmdSetFdThrottle(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;

            float oldValue = fdThrottle;
            fdThrottle = Mathf.Clamp01(newValue);

            // The Fd throttle value is stored even when not overriding, but it only makes sound
            // while it actually drives speed.
            if (!fdThrottleOverride) return;

            HandleSoundEffects(oldValue, fdThrottle);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetFdHorizontal(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;

            _lastFdHorizontalTime = Time.time;
            fdHorizontal = Mathf.Clamp(newValue, -1f, 1f);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetFdVertical(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;

            _lastFdVerticalTime = Time.time;
            fdVertical = Mathf.Clamp(newValue, -1f, 1f);
        }

        private void FdThrottleHook(float oldValue, float newValue)
        {
            Signals.Get<FdThrottleChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void FdHorizontalHook(float oldValue, float newValue)
        {
            UpdateAxis(newValue, ref _lastFdHorizontalSyncTime, ref _startFdHorizontal, ref _rawFdHorizontal,
                -1f, 1f);
        }

        private void FdVerticalHook(float oldValue, float newValue)
        {
            UpdateAxis(newValue, ref _lastFdVerticalSyncTime, ref _startFdVertical, ref _rawFdVertical, -1f,
                1f);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetFdSteeringOverride(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (!JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                Debug.LogError($"[HelmState] Failed to parse Set FD Steering Override cue: {data}");
                return;
            }

            // Switching this does not reset any axis; Horizontal and Vertical immediately read the
            // other smoothed pair.
            fdSteeringOverride = cue.value;
        }

        private void FdSteeringOverrideHook(bool oldValue, bool newValue)
        {
            Signals.Get<FdSteeringOverrideChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetFdThrottleOverride(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (!JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                Debug.LogError($"[HelmState] Failed to parse Set FD Throttle Override cue: {data}");
                return;
            }

            fdThrottleOverride = cue.value;
        }

        private void FdThrottleOverrideHook(bool oldValue, bool newValue)
        {
            Signals.Get<FdThrottleOverrideChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Boosting

        [Command(requiresAuthority = false)]
        private void CmdSetBoosting(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Any running boost timer is cancelled before parsing; because _boostCts is cleared or
            // replaced here, the cancelled SetBoostingAsync leaves boosting unchanged.
            if (_boostCts != null)
            {
                _boostCts.Cancel();
                _boostCts.Dispose();
                _boostCts = null;
            }

            if (!JsonHelper.TryDeserializeObject(data, out SetBoostCue cue))
            {
                Debug.LogError($"[HelmState] Failed to parse Set Boost cue: {data}");
                return;
            }

            if (cue.value)
            {
                _boostCts = new CancellationTokenSource();
                // A null Duration falls back to 10 seconds before clamping, e.g. null gives 10,
                // 0.2 gives 1 and 25 gives 20.
                _boostDuration = Mathf.Clamp(cue.Duration ?? DefaultBoostDuration, MinBoostDuration,
                    MaxBoostDuration);
                SetBoostingAsync(_boostDuration, _boostCts.Token).Forget();
            }
            else
            {
                // Ends the boost at once; its timer was already cancelled above.
                boosting = false;
            }
        }

        /// <summary>
        /// Will turn on boosting for a determined duration then turn it off.
        /// </summary>
        [Server]
        private async UniTaskVoid SetBoostingAsync(float duration, CancellationToken token)
        {
            boosting = true;
            _boostDuration = duration;

            try
            {
                // Cancellation is caught so the method still reaches the ownership check below.
                await UniTask.Delay(TimeSpan.FromSeconds(duration), cancellationToken: token);
            }
            catch (OperationCanceledException)
            {
            }

            // Only the task whose token still matches the current source clears boosting, e.g.
            // boost A (10 s) replaced at 5 s by boost B leaves A's end ignored and B's end
            // clearing it.
            if (_boostCts != null && token == _boostCts.Token)
                boosting = false;
        }

        private void BoostingHook(bool oldValue, bool newValue)
        {
            Signals.Get<BoostingChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        [Command(requiresAuthority = false)]
        private void CmdReorient(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            // Repeated requests during a reorientation are ignored rather than restarting the
            // timer.
            if (Reorienting) return;
            Reorient().Forget();
        }

        private async UniTaskVoid Reorient()
        {
            // reorienting is a plain serialized field, not a SyncVar, so it changes only on the
            // instance running this.
            reorienting = true;
            OnReorient?.Invoke();

            // E.g. 2 s becomes 2000 ms; the delay takes no cancellation token.
            await UniTask.Delay((int)(reorientDuration * 1000));

            reorienting = false;
        }

        [Server]
        private void SetShipPosition(Vector3 position, float yaw, float pitch)
        {
            // Swaps y and z, e.g. (1, 2, 3) becomes (1, 3, 2); saving applies the same swap, so a
            // saved position loaded back ends in world order.
            position = new Vector3(position.x, position.z, position.y);
            OnSetShipPosition?.Invoke(position, yaw, pitch);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetShipPosition(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (!JsonHelper.TryDeserializeObject(data, out SetShipPositionCue cue))
            {
                Debug.LogError($"[HelmState] Failed to parse Set Ship Position cue: {data}");
                return;
            }

            SetShipPosition(cue.position, cue.yaw, cue.pitch);
        }

        [Command(requiresAuthority = false)]
        private void CmdShowGuidance(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (!JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue))
            {
                Debug.LogError($"[HelmState] Failed to parse Show Guidance cue: {data}");
                return;
            }

            // The weapon is looked up by id through a signal callback; the cue value is truncated
            // toward zero, e.g. 2.7 becomes 2.
            Signals.Get<RequestWeaponSignal>().Dispatch(guidanceWeaponId, foundWeapon =>
            {
                if (foundWeapon == null)
                {
                    Debug.LogError($"[HelmState] Failed to find \"weapon\" with ID {guidanceWeaponId}");
                    return;
                }

                ClientRpcShowGuidance((int)cue.value, foundWeapon);
            });
        }

        /// <summary>
        /// Carries the ship id, the guidance value and the guidance weapon.
        /// </summary>
        public class GuidanceShownSignal : ASignal<int, int, Weapon>
        {
        }

        [ClientRpc]
        private void ClientRpcShowGuidance(int value, Weapon weapon)
        {
            // Runs on clients and dispatches only locally there.
            Signals.Get<GuidanceShownSignal>().Dispatch(spawnedObject.Id, value, weapon);
        }

        [Serializable]
        public class SetBoostCue
        {
            public bool value;
            /// <summary>
            /// Nullable so CmdSetBoosting can fall back to DefaultBoostDuration when it is null.
            /// </summary>
            public float? Duration = DefaultBoostDuration;
        }

        [Serializable]
        public class SetShipPositionCue
        {
            /// <summary>
            /// SetShipPosition treats y as the world z axis and z as the world y axis.
            /// </summary>
            public Vector3 position;
            public float yaw;
            public float pitch;
        }

        #region Hyperspace

        [Command(requiresAuthority = false)]
        private void CmdSetHyperjumpingTo(int targetObjectId, string value)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Any non-empty destination means in hyperspace; null or empty leaves it. Neither
            // field is a SyncVar.
            inHyperspace = !string.IsNullOrEmpty(value);
            // Stamped only on entry, so leaving keeps the last entry time.
            if (inHyperspace) enterHyperspaceTime = Time.time;
        }

        #endregion

        #endregion

        #region Saving

        private void OnSaveHelmDataRequested(Action<HelmSaveData> callback)
        {
            // Stores y and z swapped, matching the swap SetShipPosition applies on load.
            Vector3 position = new(horizontalTransform.position.x, horizontalTransform.position.z,
                horizontalTransform.position.y);

            HelmSaveData saveData = new()
            {
                position = position,
                yaw = horizontalTransform.eulerAngles.y,
                pitch = Mathf.DeltaAngle(0f, verticalTransform.localEulerAngles.x)
            };

            callback(saveData);
        }

        private void OnLoadHelmDataRequested(HelmSaveData data, LoadSnapshotOptions options)
        {
            if (!isServer) return;
            // Only the server applies a load, and only when the snapshot is for the player ship.
            if (!options.playerShip) return;
            SetShipPosition(data.position, data.yaw, data.pitch);
        }

        #endregion

        #region Syncvar Visuals

        private void Update()
        {
            // Skips smoothing until the object has a valid id.
            if (spawnedObject == null || spawnedObject.Id < 0) return;
            UpdateHelmValues();
        }

        private void UpdateHelmValues()
        {
            // Fraction of one syncInterval since the last hook, e.g. with syncInterval 0.1 and
            // 0.05 s elapsed t is 0.5, halfway from start to raw.
            float horizontalT = Mathf.Clamp01((Time.time - _lastHelmHorizontalSyncTime) / syncInterval);
            float verticalT = Mathf.Clamp01((Time.time - _lastHelmVerticalSyncTime) / syncInterval);
            float fdHorizontalT = Mathf.Clamp01((Time.time - _lastFdHorizontalSyncTime) / syncInterval);
            float fdVerticalT = Mathf.Clamp01((Time.time - _lastFdVerticalSyncTime) / syncInterval);

            // Helm smoothing freezes while time is stopped, while Fd smoothing continues, matching
            // CalculateSpeedModifier where only Fd throttle acts with time stopped.
            if (TimeState.TimeRunning)
            {
                smoothedHelmHorizontal = Mathf.Lerp(_startHelmHorizontal, _rawHelmHorizontal, horizontalT);
                smoothedHelmVertical = Mathf.Lerp(_startHelmVertical, _rawHelmVertical, verticalT);

                Vector2 helmVector = new(smoothedHelmHorizontal, smoothedHelmVertical);
                // Caps diagonal input, e.g. (1, 1) becomes about (0.707, 0.707), while vectors
                // shorter than 1 are untouched.
                if (helmVector.sqrMagnitude > 1f)
                {
                    helmVector.Normalize();
                    smoothedHelmHorizontal = helmVector.x;
                    smoothedHelmVertical = helmVector.y;
                }
            }

            smoothedFdHorizontal = Mathf.Lerp(_startFdHorizontal, _rawFdHorizontal, fdHorizontalT);
            smoothedFdVertical = Mathf.Lerp(_startFdVertical, _rawFdVertical, fdVerticalT);

            Vector2 normalized = new(smoothedFdHorizontal, smoothedFdVertical);

            // Same length cap for the Fd pair; shorter vectors keep their lerped values.
            if (normalized.sqrMagnitude <= 1f) return;

            normalized.Normalize();
            smoothedFdHorizontal = normalized.x;
            smoothedFdVertical = normalized.y;
        }

        private void UpdateAxis(float newValue, ref float lastSyncTime, ref float startValue, ref float rawValue,
            float minClamp, float maxClamp)
        {
            lastSyncTime = Time.time;
            // Starts from the previous target rather than the current smoothed value, e.g. raw 0.4
            // and new value 1.0 lerp from 0.4 to 1.0.
            startValue = rawValue;
            rawValue = Mathf.Clamp(newValue, minClamp, maxClamp);
        }

        #endregion
    }
}
