/*
 * Keeps a ship's hyperdrive state on the server and mirrors it to clients: charge, labels, jump
 * duration, preparation state, current and target star map locations, and the loaded star map.
 * Global signals carry cue JSON into the Cmd methods, which filter by spawnedObject.Id, parse the
 * payload and call [Server] setters; SyncVar hooks then rebroadcast each changed value as a
 * signal. Initialize must run on the server to load config and start the charge and
 * preparation-decay loops. A jump sets jumpingTo, plays enter effects and may schedule
 * ExitHyperspace, which runs the arrival cue sequence and moves currentLocation. Save and load go
 * through callback signals, and load waits for the star map before applying the rest.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.CoreTypes.Universe;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Ship.Systems;
using VALVATOR.Universe;
using Mirror;
using Newtonsoft.Json.Linq;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;
using Object = UnityEngine.Object;

namespace VALVATOR.Ship.Hyperdrive
{
    public partial class HyperdriveState : NetworkBehaviour
    {
        #region Variables

        /// <summary>
        /// Its Id is the target id that every incoming signal is checked against, so several
        /// hyperdrives can share the same global signals without acting on each other's cues.
        /// </summary>
        [SerializeField]
        IdentifiableObject spawnedObject;
        /// <summary>
        /// Queried for the health of the system named "Hyperdrive" on every charge tick.
        /// </summary>
        [SerializeField]
        SystemHealthController systemHealthController;
        /// <summary>
        /// Queried for the power share of the "Hyperdrive" system on every charge tick; the charge
        /// test compares both values against chargeThreshold.
        /// </summary>
        [SerializeField]
        PowerController powerController;
        [SerializeField, Header("Hyperdrive"), SyncVar(hook = nameof(HyperdriveLabelChangedHook))]
        string hyperdriveLabel;
        [SerializeField, SyncVar(hook = nameof(HyperjumpLabelChangedHook))]
        string hyperjumpLabel;
        [SerializeField, SyncVar(hook = nameof(HyperjumpVideoIdChangedHook))]
        string hyperjumpVideoId;
        /// <summary>
        /// Kept in 0..1 by SetHyperdriveCharge, which clamps every write, including the increments
        /// from UpdateCharge and values sent by cues.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(HyperdriveChargeChangedHook)), Range(0f, 1f)]
        float charge;
        /// <summary>
        /// Serves both as the minimum health and power needed for charging and as the minimum
        /// charge needed to pass HyperspaceChecksPass.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(HyperdriveChargeThresholdChangedHook)), Range(0f, 1f)]
        float chargeThreshold;
        [SerializeField, SyncVar(hook = nameof(HyperjumpDurationChangedHook))]
        float hyperjumpDuration;
        /// <summary>
        /// The inspector enforces only a minimum of 1, but SetHyperdriveTasksPerCrew-style clamping
        /// in SetHyperjumpPreparationTasksPerCrew limits runtime values to 1..5.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(HyperjumpPreparationTasksPerCrewChangedHook)), Min(1)]
        int preparationTasksPerCrew;
        /// <summary>
        /// Replaced as a whole value by UpdatePreparationState only when the state or seconds
        /// change, so the hook and sync fire only on real changes.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(PreparationChangedHook))]
        HyperjumpPreparation hyperjumpPreparation;
        /// <summary>
        /// Not synced; it is written only by OnSpecialProcedureChanged, which listens only on the
        /// server, so it drives preparation logic there alone.
        /// </summary>
        [SerializeField, ReadOnly]
        string currentSpecialProcedureId;
        /// <summary>
        /// Non-empty while the ship is in hyperspace; it holds the destination id and is cleared by
        /// ExitHyperspace.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(JumpingToChangedHook))]
        string jumpingTo;
        [SerializeField, Header("Star Map")]
        string starMapId;
        /// <summary>
        /// The parsed map lives only on the server; clients receive it as starMapJson instead.
        /// </summary>
        [SerializeField, ReadOnly]
        StarMap starMap;
        /// <summary>
        /// JSON copy of starMap, written when a map loads so that clients get the whole map through
        /// one SyncVar.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(StarMapJsonChangedHook))]
        string starMapJson;
        [SerializeField, SyncVar(hook = nameof(StarMapCurrentLocationChangedHook))]
        string currentLocation;
        /// <summary>
        /// Not a SyncVar, so only the instance that runs SetStarMapCurrentLocation or a load sees
        /// updates; ExitHyperspace reads it to pick a custom arrival position.
        /// </summary>
        [SerializeField, ReadOnly]
        string previousLocation;
        /// <summary>
        /// Star map ids joined with ';', as built in FetchStarMapList, or null when the list failed
        /// to load.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(StarMapListChangedHook))]
        string starMapList;
        [SerializeField]
        ChunkedSpriteTransferer spriteTransferer;
        /// <summary>
        /// Set from the loaded map's imagePath and used as the key when a client asks for the star
        /// map sprite.
        /// </summary>
        [SerializeField, ReadOnly]
        string starMapSpritePath;
        /// <summary>
        /// Last sprite that arrived through spriteTransferer on this instance.
        /// </summary>
        [SerializeField, ReadOnly]
        Sprite receivedSprite;
        /// <summary>
        /// Assigned only in Initialize; the charge loop, preparation rules and jump effects read
        /// it, so they depend on Initialize having run.
        /// </summary>
        HyperdriveConfig _settings;
        /// <summary>
        /// Derived from hyperjumpLabel in SetHyperjumpLabel and compared case-insensitively with
        /// the active special procedure id to tell whether the crew is running the preparation
        /// procedure.
        /// </summary>
        string _preparationSpecialProcedureTitle;
        /// <summary>
        /// Owns the pending auto-exit delay of the current jump; CancelHyperjump cancels, disposes
        /// and clears it, so at most one delayed exit is live.
        /// </summary>
        CancellationTokenSource _hyperjumpCts;

        /// <summary>
        /// Passed as the cue card id when the preparation special procedure is started.
        /// </summary>
        const string PreparationsCompleteCueCardId = "HyperjumpPreparationsComplete";

        /// <summary>
        /// Both loops wait this many frames before their first tick, so they don't run in the same
        /// frame as Initialize.
        /// </summary>
        const int SlowUpdateFrameStagger = 43;
        const int SlowUpdateInterval = 400;
        /// <summary>
        /// Fixed step applied per charge tick instead of real elapsed time; with ChargeMultiple 20
        /// and chargeSpeed 1, a margin of 0.2 above the threshold adds 0.2 × 20 × 0.0025 = 0.01
        /// charge every 400 ms, so 0 to 1 takes about 40 s.
        /// </summary>
        const float SlowUpdateDeltaTime = 0.0025f;
        const float ChargeMultiple = 20f;
        /// <summary>
        /// Below the threshold, each tick subtracts 0.5 × dischargeSpeed × 0.0025, which is 0.00125
        /// with dischargeSpeed 1, so a full charge drains in 800 ticks, about 320 s.
        /// </summary>
        const float DischargeDelta = 0.5f;
        /// <summary>
        /// Milliseconds between preparation ticks; each tick removes one prepared second, so the
        /// prepared countdown runs in real seconds.
        /// </summary>
        const int PreparationDecayInterval = 1000;
        const float HyperjumpEffectDuration = 4f;


        #endregion

        #region Subclasses
        /// <summary>
        /// JSON payload for the set-star-map cue; a non-empty autoLoadLocation moves the ship there
        /// right after the map loads, with no exit effect.
        /// </summary>
        [Serializable]
        public class SetStarMapCue
        {
            public string id;
            public string autoLoadLocation;
        }

        /// <summary>
        /// JSON payload for the trigger-hyperjump cue; with performValidationChecks false the jump
        /// skips charge, preparation and neighbor checks.
        /// </summary>
        [Serializable]
        public class TriggerHyperjumpCue
        {
            public string locationId;
            public string hyperspaceVideoId;
            public bool performValidationChecks;
        }

        /// <summary>
        /// JSON payload for the exit-hyperspace cue; an empty locationId falls back to jumpingTo in
        /// CmdTriggerExitHyperspace.
        /// </summary>
        [Serializable]
        public class ExitHyperspaceCue
        {
            public string locationId;
            public bool skipExitHyperspaceEffect;
        }

        #endregion

        #region Unity Methods

        /// <summary>
        /// Subscribes to the global signals in Awake, so every instance receives every cue; each
        /// handler then drops cues whose target id is not spawnedObject.Id.
        /// </summary>
        void Awake()
        {
            spriteTransferer.OnTransferCompleted += OnStarMapSpriteReceived;
            Signals.Get<SetHyperdriveLabelCommandSignal>().AddListener(CmdSetHyperdriveLabel);
            Signals.Get<SetHyperjumpLabelCommandSignal>().AddListener(CmdSetHyperjumpLabel);
            Signals.Get<SetHyperjumpVideoIdCommandSignal>().AddListener(CmdSetHyperjumpVideoId);
            Signals.Get<SetHyperdriveChargeCommandSignal>().AddListener(CmdSetHyperdriveCharge);
            Signals.Get<SetHyperdriveChargeThresholdCommandSignal>().AddListener(CmdSetHyperdriveChargeThreshold);
            Signals.Get<SetHyperjumpDurationCommandSignal>().AddListener(CmdSetHyperjumpDuration);
            Signals.Get<SetHyperjumpPreparationTasksPerCrewCommandSignal>().AddListener(CmdSetHyperjumpPreparationTasksPerCrew);
            Signals.Get<TriggerPrepareForHyperjumpCommandSignal>().AddListener(CmdTriggerPrepareForHyperjump);
            Signals.Get<SetPreparedForHyperjumpCommandSignal>().AddListener(CmdSetPreparedForHyperjump);
            Signals.Get<TriggerHyperjumpCommandSignal>().AddListener(CmdTriggerHyperjump);
            Signals.Get<TriggerExitHyperspaceCommandSignal>().AddListener(CmdTriggerExitHyperspace);
            Signals.Get<SetStarMapCommandSignal>().AddListener(CmdSetStarMap);
            Signals.Get<SetStarMapCurrentLocationCommandSignal>().AddListener(CmdSetStarMapCurrentLocation);
            Signals.Get<RequestCurrentStarMapLocationSignal>().AddListener(OnCurrentLocationRequested);
            Signals.Get<RequestPreviousStarMapLocationSignal>().AddListener(OnPreviousLocationRequested);
            Signals.Get<RequestJumpingToStarMapLocationSignal>().AddListener(OnJumpingToRequested);
            Signals.Get<RequestStarMapSpriteCommandSignal>().AddListener(CmdRequestStarMapSprite);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveHyperdriveDataSignal>().AddListener(OnSaveHyperdriveDataRequested);
            Signals.Get<RequestLoadHyperdriveDataSignal>().AddListener(OnLoadHyperdriveDataRequested);
        }

        /// <summary>
        /// Mirrors Awake's subscriptions so destroyed instances no longer get signals; the special
        /// procedure listener is removed only on the server because only OnStartServer adds it.
        /// </summary>
        void OnDestroy()
        {
            spriteTransferer.OnTransferCompleted -= OnStarMapSpriteReceived;
            Signals.Get<SetHyperdriveLabelCommandSignal>().RemoveListener(CmdSetHyperdriveLabel);
            Signals.Get<SetHyperjumpLabelCommandSignal>().RemoveListener(CmdSetHyperjumpLabel);
            Signals.Get<SetHyperjumpVideoIdCommandSignal>().RemoveListener(CmdSetHyperjumpVideoId);
            Signals.Get<SetHyperdriveChargeCommandSignal>().RemoveListener(CmdSetHyperdriveCharge);
            Signals.Get<SetHyperdriveChargeThresholdCommandSignal>().RemoveListener(CmdSetHyperdriveChargeThreshold);
            Signals.Get<SetHyperjumpDurationCommandSignal>().RemoveListener(CmdSetHyperjumpDuration);
            Signals.Get<SetHyperjumpPreparationTasksPerCrewCommandSignal>().RemoveListener(CmdSetHyperjumpPreparationTasksPerCrew);
            Signals.Get<TriggerPrepareForHyperjumpCommandSignal>().RemoveListener(CmdTriggerPrepareForHyperjump);
            Signals.Get<SetPreparedForHyperjumpCommandSignal>().RemoveListener(CmdSetPreparedForHyperjump);
            Signals.Get<TriggerHyperjumpCommandSignal>().RemoveListener(CmdTriggerHyperjump);
            Signals.Get<TriggerExitHyperspaceCommandSignal>().RemoveListener(CmdTriggerExitHyperspace);
            Signals.Get<SetStarMapCommandSignal>().RemoveListener(CmdSetStarMap);
            Signals.Get<SetStarMapCurrentLocationCommandSignal>().RemoveListener(CmdSetStarMapCurrentLocation);
            Signals.Get<RequestCurrentStarMapLocationSignal>().RemoveListener(OnCurrentLocationRequested);
            Signals.Get<RequestPreviousStarMapLocationSignal>().RemoveListener(OnPreviousLocationRequested);
            Signals.Get<RequestJumpingToStarMapLocationSignal>().RemoveListener(OnJumpingToRequested);
            Signals.Get<RequestStarMapSpriteCommandSignal>().RemoveListener(CmdRequestStarMapSprite);
            if (isServer)
            {
                Signals.Get<ControlCenterSpecialProcedureChangedSignal>().RemoveListener(OnSpecialProcedureChanged);
            }
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveHyperdriveDataSignal>().RemoveListener(OnSaveHyperdriveDataRequested);
            Signals.Get<RequestLoadHyperdriveDataSignal>().RemoveListener(OnLoadHyperdriveDataRequested);

            // Cancels any pending auto-exit so a delayed ExitHyperspace doesn't run after
            // destruction.
            CancelHyperjump();
        }

        /// <summary>
        /// The special procedure listener is registered here rather than in Awake because the
        /// preparation state machine runs on the server only.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().AddListener(OnSpecialProcedureChanged);
        }

        /// <summary>
        /// Replays each synced value through its hook with the same old and new value, so listeners
        /// that subscribed late get the current state without any field changing.
        /// </summary>
        void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            HyperdriveLabelChangedHook(hyperdriveLabel, hyperdriveLabel);
            HyperjumpLabelChangedHook(hyperjumpLabel, hyperjumpLabel);
            HyperjumpVideoIdChangedHook(hyperjumpVideoId, hyperjumpVideoId);
            HyperdriveChargeChangedHook(charge, charge);
            HyperdriveChargeThresholdChangedHook(chargeThreshold, chargeThreshold);
            HyperjumpDurationChangedHook(hyperjumpDuration, hyperjumpDuration);
            HyperjumpPreparationTasksPerCrewChangedHook(preparationTasksPerCrew, preparationTasksPerCrew);
            PreparationChangedHook(hyperjumpPreparation, hyperjumpPreparation);
            StarMapJsonChangedHook(starMapJson, starMapJson);
            StarMapCurrentLocationChangedHook(currentLocation, currentLocation);
            JumpingToChangedHook(jumpingTo, jumpingTo);
            StarMapListChangedHook(starMapList, starMapList);
        }

        /// <summary>
        /// Must be called on the server before the loops or jump logic can work, because they read
        /// _settings; the order is config, synced values, reset preparation, loops, star map, then
        /// map list.
        /// </summary>
        [Server]
        public void Initialize(HyperdriveConfig config)
        {
            _settings = config;
            _settings.Validate();

            SetHyperdriveLabel(_settings.hyperdriveLabel);
            SetHyperjumpLabel(_settings.hyperjumpLabel);
            SetHyperjumpVideoId(_settings.defaultHyperspaceVideoId);
            SetHyperdriveCharge(_settings.initialCharge);
            SetHyperdriveChargeThreshold(_settings.chargeThreshold);
            SetHyperjumpDuration(_settings.defaultHyperjumpDuration);
            SetHyperjumpPreparationTasksPerCrew(_settings.preparationTasksPerCrew);
            // Starts every session Unprepared with zero seconds, whatever the serialized value
            // was.
            hyperjumpPreparation = new HyperjumpPreparation(HyperjumpPreparationState.Unprepared, 0);

            UpdateChargeLoop().Forget();
            PreparationDecayLoop().Forget();

            // Loads the default map; if defaultLocation is non-empty, SetStarMap moves the ship
            // there through ExitHyperspace with the exit effect skipped.
            SetStarMap(_settings.defaultStarMap, _settings.defaultLocation);

            FetchStarMapList();
        }
        #endregion

        #region Charge
        /// <summary>
        /// Runs until this object is destroyed, since the token comes from
        /// GetCancellationTokenOnDestroy; cancellation ends the delay with an exception and stops
        /// the loop.
        /// </summary>
        async UniTaskVoid UpdateChargeLoop()
        {
            var token = this.GetCancellationTokenOnDestroy();
            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: token);
            while (!token.IsCancellationRequested)
            {
                UpdateCharge();
                await UniTask.Delay(SlowUpdateInterval, cancellationToken: token);
            }
        }

        [Server]
        void UpdateCharge()
        {
            float systemHealth = systemHealthController.GetHealthPercentForSystem("Hyperdrive");
            float availablePower = powerController.GetPowerPercentForSystem("Hyperdrive");
            if (systemHealth >= chargeThreshold && availablePower >= chargeThreshold)
            {
                // charge but subtract the threshold so that the charge speed is proportional to how much above the
                // threshold the system health and power is
                float chargePercentage = Mathf.Clamp01(Mathf.Min(systemHealth, availablePower) - chargeThreshold);
                SetHyperdriveCharge(charge + chargePercentage * ChargeMultiple * _settings.chargeSpeed * SlowUpdateDeltaTime);
            }
            else
            {
                // If either value falls below the threshold, charge drains at a fixed rate; the
                // setter clamps the result so it stops at 0.
                SetHyperdriveCharge(charge - DischargeDelta * _settings.dischargeSpeed * SlowUpdateDeltaTime);
            }
        }

        [Server]
        void SetHyperdriveLabel(string value)
        {
            hyperdriveLabel = value;
        }

        /// <summary>
        /// Mirror runs this on the server; requiresAuthority false lets any client send it. An
        /// empty or null value is ignored, so the label can't be cleared through a cue.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetHyperdriveLabel(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out var cueData))
            {
                if (string.IsNullOrEmpty(cueData.value))
                {
                    return;
                }
                SetHyperdriveLabel(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperdrive Label cue: {data}");
            }
        }

        /// <summary>
        /// SyncVar hook: Mirror calls it when the synced value changes; RefreshHooks also calls it
        /// directly with the same value for both arguments.
        /// </summary>
        void HyperdriveLabelChangedHook(string oldValue, string newValue)
        {
            Signals.Get<HyperdriveLabelChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetHyperjumpLabel(string value)
        {
            // Updating the label also renames the expected preparation procedure; for a label
            // "Jump" the title becomes "Prepare for Jump", so a procedure started under the old
            // label no longer matches.
            hyperjumpLabel = value;
            // We need to set the special procedure title based on the hyperjump label, so we can automatically track
            // if the crew has completed the preparation tasks when we're in the control center editor
            _preparationSpecialProcedureTitle = "Prepare for " + hyperjumpLabel;
        }

        /// <summary>
        /// Empty values are ignored, just as in CmdSetHyperdriveLabel.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetHyperjumpLabel(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out var cueData))
            {
                if (string.IsNullOrEmpty(cueData.value))
                {
                    return;
                }
                SetHyperjumpLabel(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperjump Label cue: {data}");
            }
        }

        void HyperjumpLabelChangedHook(string oldValue, string newValue)
        {
            Signals.Get<HyperjumpLabelChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetHyperjumpVideoId(string value)
        {
            hyperjumpVideoId = value;
        }

        /// <summary>
        /// Empty ids are ignored here; PlayEnterHyperspaceEffect also falls back to the configured
        /// default when a jump cue gives no video.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetHyperjumpVideoId(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out var cueData))
            {
                if (string.IsNullOrEmpty(cueData.value))
                {
                    return;
                }
                SetHyperjumpVideoId(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperjump Video ID cue: {data}");
            }
        }

        void HyperjumpVideoIdChangedHook(string oldValue, string newValue)
        {
            Signals.Get<HyperjumpVideoIdChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetHyperdriveCharge(float value)
        {
            // Every charge write goes through this clamp, so cue values such as 1.5 or -0.2 become
            // 1 and 0.
            charge = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Unlike the string setters, any parsed float is accepted and clamped by
        /// SetHyperdriveCharge.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetHyperdriveCharge(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cueData))
            {
                SetHyperdriveCharge(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperdrive Charge cue: {data}");
            }
        }

        void HyperdriveChargeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<HyperdriveChargeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetHyperdriveChargeThreshold(float value)
        {
            // Clamped to 0..1 because both health/power and charge are compared against it on that
            // scale.
            chargeThreshold = Mathf.Clamp01(value);
        }

        [Command(requiresAuthority = false)]
        void CmdSetHyperdriveChargeThreshold(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cueData))
            {
                SetHyperdriveChargeThreshold(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperdrive Charge Threshold cue: {data}");
            }
        }

        void HyperdriveChargeThresholdChangedHook(float oldValue, float newValue)
        {
            Signals.Get<HyperdriveChargeThresholdChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetHyperjumpDuration(float value)
        {
            // Negative durations become 0, which means TriggerHyperjump schedules no auto-exit and
            // the ship stays in hyperspace until an exit cue arrives.
            hyperjumpDuration = Mathf.Max(0, value);
        }

        [Command(requiresAuthority = false)]
        void CmdSetHyperjumpDuration(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cueData))
            {
                SetHyperjumpDuration(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperjump Duration cue: {data}");
            }
        }

        void HyperjumpDurationChangedHook(float oldValue, float newValue)
        {
            Signals.Get<HyperjumpDurationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetHyperjumpPreparationTasksPerCrew(int value)
        {
            // A cue value of 0 becomes 1 and 8 becomes 5; the result is passed as tasksPerCrew
            // when the preparation procedure starts.
            preparationTasksPerCrew = Mathf.Clamp(value, 1, 5);
        }

        [Command(requiresAuthority = false)]
        void CmdSetHyperjumpPreparationTasksPerCrew(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeIntValueCue>(data, out var cueData))
            {
                SetHyperjumpPreparationTasksPerCrew(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Hyperjump Preparation Tasks Per Crew cue: {data}");
            }
        }

        void HyperjumpPreparationTasksPerCrewChangedHook(int oldValue, int newValue)
        {
            Signals.Get<HyperjumpPreparationTasksPerCrewChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Same lifetime and stagger as UpdateChargeLoop, but it ticks every 1000 ms so the
        /// prepared countdown drops by one per second.
        /// </summary>
        async UniTaskVoid PreparationDecayLoop()
        {
            var token = this.GetCancellationTokenOnDestroy();
            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: token);
            while (!token.IsCancellationRequested)
            {
                PreparationDecay();
                await UniTask.Delay(PreparationDecayInterval, cancellationToken: token);
            }
        }

        [Server]
        void PreparationDecay()
        {
            HyperjumpPreparation preparation = hyperjumpPreparation;
            if (preparation.PreparationState == HyperjumpPreparationState.Prepared && preparation.PreparedSecondsRemaining > 0)
            {
                UpdatePreparationState(decrementSecondsRemaining: true);
            }
        }

        // Rules:
        //
        // A) If we're jumping to a location, set the state to unprepared
        // B) If the prepared argument is set to true, set the state to prepared
        // C) If the prepared argument is set to false, set the state to unprepared
        // D) Continue decreasing the prepared seconds remaining while in prepared state
        // 	  Timer is only decremented every second, but resets to the full value every time the state is set to prepared
        //    If the prepared seconds remaining hits zero, the state switches back to unprepared
        // E) If in Preparing state and the special procedure ID matches the preparation special procedure title, switch to ProcedureActive state
        //    or, if the special procedure ID is null, switch to Unprepared state
        // F) If in ProcedureActive state and the special procedure ID does not match the preparation special procedure title, switch to Preparing state
        //    or, if the special procedure ID is null, switch to Unprepared state
        // G) If in Unprepared state and the special procedure ID matches the preparation special procedure title, switch to ProcedureActive state
        // H) If in Unprepared state and the special procedure ID is not null and does not match the preparation special procedure title, switch to Preparing state
        [Server]
        void UpdatePreparationState(bool? decrementSecondsRemaining = null, bool? prepared = null)
        {
            var oldPreparationState = hyperjumpPreparation.PreparationState;
            var oldSecondsRemaining = hyperjumpPreparation.PreparedSecondsRemaining;
            var newPreparationState = hyperjumpPreparation.PreparationState;
            var newSecondsRemaining = hyperjumpPreparation.PreparedSecondsRemaining;

            // Rule A: while in hyperspace the ship is never prepared, so a finished preparation is
            // spent once jumpingTo is set.
            if (!string.IsNullOrEmpty(jumpingTo))
            {
                newPreparationState = HyperjumpPreparationState.Unprepared;
                newSecondsRemaining = 0;
            }

            if (prepared.HasValue)
            {
                if (prepared.Value)
                {
                    newPreparationState = HyperjumpPreparationState.Prepared;
                    // Each explicit prepare restarts the countdown at the full configured duration
                    // rather than adding to the time left.
                    newSecondsRemaining = _settings.preparedDurationSeconds;
                }
                else
                {
                    newPreparationState = HyperjumpPreparationState.Unprepared;
                    newSecondsRemaining = 0;
                }
            }

            if (newPreparationState == HyperjumpPreparationState.Prepared)
            {
                if (decrementSecondsRemaining.HasValue && decrementSecondsRemaining.Value)
                {
                    // With 1 second left, a decrement gives 0, so the next check drops the state
                    // to Unprepared; the clamp keeps the value within 0..preparedDurationSeconds.
                    newSecondsRemaining = Mathf.Clamp(newSecondsRemaining - 1, 0, _settings.preparedDurationSeconds);
                }

                if (newSecondsRemaining == 0)
                {
                    newPreparationState = HyperjumpPreparationState.Unprepared;
                }
            }
            // If in Preparing state and the special procedure ID matches the preparation special procedure title, switch to ProcedureActive state
            if (newPreparationState == HyperjumpPreparationState.AwaitingAnotherSpecialProcedure)
            {
                // A cleared procedure id means nothing is running, so waiting on another procedure
                // ends in Unprepared.
                if (string.IsNullOrEmpty(currentSpecialProcedureId))
                {
                    newPreparationState = HyperjumpPreparationState.Unprepared;
                }
                else if (currentSpecialProcedureId.Equals(_preparationSpecialProcedureTitle, StringComparison.OrdinalIgnoreCase))
                {
                    newPreparationState = HyperjumpPreparationState.ProcedureActive;
                }
            }

            // If in ProcedureActive state and the special procedure ID does not match the preparation special procedure title, switch to Preparing state
            // or, if the special procedure ID is null, switch to Unprepared state
            if (newPreparationState == HyperjumpPreparationState.ProcedureActive)
            {
                // string.Equals handles a null id here, which is why this block can compare before
                // checking for empty.
                if (!string.Equals(currentSpecialProcedureId, _preparationSpecialProcedureTitle, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(currentSpecialProcedureId))
                    {
                        newPreparationState = HyperjumpPreparationState.Unprepared;
                    }
                    else
                    {
                        newPreparationState = HyperjumpPreparationState.AwaitingAnotherSpecialProcedure;
                    }
                }
            }

            // If in Unprepared state and the special procedure ID matches the preparation special procedure title, switch to ProcedureActive state
            // If in Unprepared state and the special procedure ID is not null and does not match the preparation special procedure title, switch to Preparing state
            if (newPreparationState == HyperjumpPreparationState.Unprepared && !string.IsNullOrEmpty(currentSpecialProcedureId))
            {
                if (currentSpecialProcedureId.Equals(_preparationSpecialProcedureTitle, StringComparison.OrdinalIgnoreCase))
                {
                    newPreparationState = HyperjumpPreparationState.ProcedureActive;
                }
                else
                {
                    newPreparationState = HyperjumpPreparationState.AwaitingAnotherSpecialProcedure;
                }
            }

            // Writing only on a real change avoids redundant SyncVar traffic and hook dispatches,
            // which matters because the decay loop calls this every second.
            if (oldPreparationState == newPreparationState && oldSecondsRemaining == newSecondsRemaining)
            {
                return;
            }

            hyperjumpPreparation = new HyperjumpPreparation(newPreparationState, newSecondsRemaining);
        }

        [Command(requiresAuthority = false)]
        void CmdTriggerPrepareForHyperjump(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (hyperjumpPreparation.PreparationState != HyperjumpPreparationState.Unprepared)
            {
                Debug.LogError($"[HyperdriveState] Cannot trigger prepare for hyperjump while preparation state is {hyperjumpPreparation.PreparationState}.");
                return;
            }
            // Starts a control center special procedure titled with
            // _preparationSpecialProcedureTitle; once the control center reports that id back
            // through OnSpecialProcedureChanged, the state machine can move to ProcedureActive.
            Cue.CreateAndExecute("ControlCenter.StartSpecialProcedure", new
            {
                title = _preparationSpecialProcedureTitle,
                tasksPerCrew = preparationTasksPerCrew,
                cueCardId = PreparationsCompleteCueCardId
            }, spawnedObject.Id);
            // Re-evaluates with the special procedure id known at this point; it passes false so
            // no prepared second is removed.
            UpdatePreparationState(decrementSecondsRemaining: false);
        }

        [Server]
        void OnSpecialProcedureChanged(int targetObjectId, string specialProcedureId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            currentSpecialProcedureId = specialProcedureId;
            UpdatePreparationState();
        }

        [Command(requiresAuthority = false)]
        void CmdSetPreparedForHyperjump(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cueData))
            {
                UpdatePreparationState(prepared: cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Prepared for Hyperjump cue: {data}");
            }
        }

        void PreparationChangedHook(HyperjumpPreparation oldValue, HyperjumpPreparation newValue)
        {
            Signals.Get<HyperjumpPreparationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Star Map

        #region Jumping

        [Server]
        void TriggerHyperjump(TriggerHyperjumpCue cue)
        {
            if (cue.performValidationChecks && !HyperspaceChecksPass(cue.locationId))
            {
                return;
            }

            Debug.Log($"[HyperdriveState] Triggering hyperjump to {cue.locationId}");

            CancelHyperjump();
            SetJumpingTo(cue.locationId);
            SetHyperdriveCharge(0f);
            UpdatePreparationState();
            PlayEnterHyperspaceEffect(cue.hyperspaceVideoId);

            // Example: a duration of 2.5 s schedules an exit after 2500 ms; a duration of 0
            // schedules none.
            if (hyperjumpDuration > 0)
            {
                _hyperjumpCts = new CancellationTokenSource();
                // The linked token cancels the pending exit either when CancelHyperjump runs or
                // when the object is destroyed.
                var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    _hyperjumpCts.Token,
                    this.GetCancellationTokenOnDestroy()).Token;

                DelayedAutoExitHyperspace(cue.locationId, hyperjumpDuration, linked).Forget();
            }
        }

        [Server]
        async UniTask DelayedAutoExitHyperspace(string locationId, float delay, CancellationToken cancellationToken)
        {
            await UniTask.Delay(Mathf.RoundToInt(delay * 1000), cancellationToken: cancellationToken);
            ExitHyperspace(locationId, false).Forget();
        }

        void CancelHyperjump()
        {
            _hyperjumpCts?.Cancel();
            _hyperjumpCts?.Dispose();
            _hyperjumpCts = null;
        }

        [Server]
        bool HyperspaceChecksPass(string locationId)
        {
            if (charge < chargeThreshold)
            {
                Debug.LogError("[HyperdriveState] Not enough charge to trigger hyperjump.");
                return false;
            }

            if (hyperjumpPreparation.PreparationState != HyperjumpPreparationState.Prepared)
            {
                Debug.LogError("[HyperdriveState] Not prepared for hyperjump.");
                return false;
            }

            if (starMap == null)
            {
                Debug.LogError("[HyperdriveState] No star map loaded.");
                return false;
            }

            // Both the current location and the target must exist in the map; a ship with no valid
            // currentLocation can't jump with checks on.
            if (!starMap.locations.AsValueEnumerable().Any(location => location.id == currentLocation) || !starMap.locations.AsValueEnumerable().Any(location => location.id == locationId))
            {
                Debug.LogError($"[HyperdriveState] Location {locationId} not found in star map.");
                return false;
            }

            if (!starMap.GetNeighbors(currentLocation).AsValueEnumerable().Any(neighbor => neighbor == locationId))
            {
                Debug.LogError($"[HyperdriveState] Location {locationId} is not a neighbor of {currentLocation}.");
                return false;
            }

            return true;
        }

        [Server]
        void PlayEnterHyperspaceEffect(string hyperspaceVideo)
        {
            var hyperjumpEffectCue = new Cue
            {
                type = "Visuals.PlayHyperjumpEffect",
                Data = new JObject(),
            };
            var wait = new Cue
            {
                type = "Scripts.WaitForSeconds",
                Data = new JObject
                {
                    { "Value", HyperjumpEffectDuration }
                }
            };
            // An empty video id from the jump cue, such as the one sent by a load, falls back to
            // the configured default.
            var id = string.IsNullOrEmpty(hyperspaceVideo) ? _settings.defaultHyperspaceVideoId : hyperspaceVideo;
            var hyperspaceVideoCue = new Cue
            {
                type = "Visuals.PlayVideo",
                Data = new JObject
                {
                    { "Id", id }
                }
            };
            var hyperspaceLoopSound = new Cue
            {
                type = "Audio.PlaySoundEffect",
                Data = new JObject
                {
                    { "Id", "HyperspaceLoop" }
                }
            };
            var playerShipPositionHyperjump = new Cue
            {
                type = "Scripts.TriggerCueFromFile",
                Data = new JObject
                {
                    { "Id", "PlayerShipPosition_Hyperjump" }
                }
            };
            var clearStageCue = new Cue
            {
                type = "Stage.ClearStage",
                Data = new JObject()
            };
            var commands = new CueCard
            {
                cues = new List<Cue>
                {
                    hyperjumpEffectCue,
                    wait,
                    hyperspaceVideoCue,
                    hyperspaceLoopSound,
                    playerShipPositionHyperjump,
                    clearStageCue
                }
            };
            // Fire-and-forget: TriggerHyperjump returns and may schedule the auto-exit before this
            // card finishes.
            commands.Execute(spawnedObject.Id).Forget();
        }

        [Command(requiresAuthority = false)]
        void CmdTriggerHyperjump(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<TriggerHyperjumpCue>(data, out var cueData))
            {
                TriggerHyperjump(cueData);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Trigger Hyperjump cue: {data}");
            }
        }

        [Server]
        async UniTask ExitHyperspace(string locationId, bool bypassExitHyperspaceEffect)
        {
            CancelHyperjump();

            var newLocation = starMap.locations.AsValueEnumerable().FirstOrDefault(location => location.id == locationId);
            // An id missing from the map still ends the jump: the exit card plays unless bypassed
            // and jumpingTo is cleared, but currentLocation stays unchanged.
            if (newLocation == null)
            {
                if (!bypassExitHyperspaceEffect)
                {
                    Cue.CreateAndExecuteCueAsync("Scripts.TriggerCueCardFromFile", new { Id = "ExitHyperspace" }, spawnedObject.Id).Forget();
                }
                SetJumpingTo(null);
                return;
            }
            if (!string.IsNullOrEmpty(newLocation.skybox))
            {
                await Cue.CreateAndExecuteCueAsync("Visuals.SetSkybox", new { skybox = newLocation.skybox }, spawnedObject.Id);
            }
            await Cue.CreateAndExecuteCueAsync("Sensors.SetBlipVisibility", new{value = false}, spawnedObject.Id);
            foreach (var cueCardId in newLocation.cueCardsToExecuteBeforeArrival)
            {
                await Cue.CreateAndExecuteCueAsync("Scripts.TriggerCueCardFromFile", new { Id = cueCardId }, spawnedObject.Id);
            }
            if (!bypassExitHyperspaceEffect)
            {
                await Cue.CreateAndExecuteCueAsync("Scripts.TriggerCueCardFromFile", new { Id = "ExitHyperspace" }, spawnedObject.Id);
            }
            // Moves the current location into previousLocation, so the arrival position below is
            // chosen by the location just left.
            SetStarMapCurrentLocation(locationId);
            SetJumpingTo(null);
            // The location's default position cue is used unless it is empty, in which case
            // "PlayerShipPosition_Origin" is used.
            var positionCue = !string.IsNullOrEmpty(newLocation.arrivalPositionCues.defaultPositionCue)
                ? newLocation.arrivalPositionCues.defaultPositionCue
                : "PlayerShipPosition_Origin";
            // The first custom entry whose previousLocation matches case-insensitively wins.
            // Example: jumping from "A" to "B" leaves previousLocation "A", so an entry for "a" in
            // B's custom list replaces the default cue.
            foreach (var customCue in newLocation.arrivalPositionCues.custom)
            {
                if (!string.Equals(customCue.previousLocation, this.previousLocation, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                positionCue = customCue.positionCue;
                break;
            }
            await Cue.CreateAndExecuteCueAsync("Scripts.TriggerCueFromFile", new { Id = positionCue }, spawnedObject.Id);
            foreach (var cueCardId in newLocation.cueCardsToExecuteAfterArrival)
            {
                await Cue.CreateAndExecuteCueAsync("Scripts.TriggerCueCardFromFile", new { Id = cueCardId }, spawnedObject.Id);
            }
            await Cue.CreateAndExecuteCueAsync("Sensors.SetBlipVisibility", new{value = true}, spawnedObject.Id);
        }

        [Command(requiresAuthority = false)]
        void CmdTriggerExitHyperspace(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<ExitHyperspaceCue>(data, out var cueData))
            {
                string targetLocationId;
                if (string.IsNullOrEmpty(cueData.locationId) && !string.IsNullOrEmpty(jumpingTo))
                {
                    targetLocationId = jumpingTo;
                }
                else
                {
                    targetLocationId = cueData.locationId;
                }
                if (string.IsNullOrEmpty(targetLocationId))
                {
                    Debug.LogError($"[HyperdriveState] No location ID specified for exit hyperspace.");
                    return;
                }
                ExitHyperspace(targetLocationId, cueData.skipExitHyperspaceEffect).Forget();
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Exit Hyperspace cue: {data}");
            }
        }

        [Server]
        void SetJumpingTo(string locationId)
        {
            jumpingTo = locationId;
        }


        void JumpingToChangedHook(string oldValue, string newValue)
        {
            Signals.Get<HyperjumpingToChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Star Map Management

        [Server]
        void SetStarMap(string id, string autoLoadLocation, Action onLoadedCallback = null)
        {
            Signals.Get<UniverseLoader.RequestStarMapSignal>().Dispatch(id, (newStarMap) =>
            {
                if (newStarMap == null)
                {
                    Debug.LogError($"[HyperdriveState] Failed to load star map: {id}");
                    starMapId = null;
                    starMap = null;
                    starMapJson = null;
                    return;
                }
                starMapId = id;
                starMap = newStarMap;
                starMapSpritePath = newStarMap.imagePath;
                starMapJson = JsonHelper.SerializeObject(newStarMap);
                if (!string.IsNullOrEmpty(autoLoadLocation))
                {
                    ExitHyperspace(autoLoadLocation, true).Forget();
                }
                onLoadedCallback?.Invoke();
            });
        }

        [Command(requiresAuthority = false)]
        void CmdSetStarMap(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<SetStarMapCue>(data, out var cueData))
            {
                SetStarMap(cueData.id, cueData.autoLoadLocation);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Star Map cue: {data}");
            }
        }

        void StarMapJsonChangedHook(string oldValue, string newValue)
        {
            Signals.Get<StarMapJsonChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetStarMapCurrentLocation(string value)
        {
            previousLocation = currentLocation;
            currentLocation = value;
        }

        [Command(requiresAuthority = false)]
        void CmdSetStarMapCurrentLocation(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out var cueData))
            {
                SetStarMapCurrentLocation(cueData.value);
            }
            else
            {
                Debug.LogError($"[HyperdriveState] Failed to parse Set Star Map Current Location cue: {data}");
            }
        }

        void StarMapCurrentLocationChangedHook(string oldValue, string newValue)
        {
            Signals.Get<StarMapCurrentLocationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        void CmdRequestStarMapSprite(int targetObjectId, Guid requesterId, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (sender == null)
            {
                return;
            }
            if (requesterId == Guid.Empty)
            {
                return;
            }
            if (!TryGetStarMapSpritePath(out starMapSpritePath))
            {
                return;
            }
            // The sprite is fetched by path through a signal, and the callback forwards it to the
            // requesting connection.
            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(starMapSpritePath, sprite =>
            {
                OnStarMapSpriteReceivedForTarget(sender, requesterId, sprite);
            });
        }

        [Server]
        void OnStarMapSpriteReceivedForTarget(NetworkConnectionToClient target, Guid requesterId, Sprite sprite)
        {
            if (target == null || sprite == null)
            {
                return;
            }
            spriteTransferer.SendSpriteToTargetForRequester(target, sprite, requesterId).Forget();
        }

        /// <summary>
        /// Returns false with a warning when no map with an image path has loaded yet; the out
        /// value is the field's current content either way.
        /// </summary>
        bool TryGetStarMapSpritePath(out string relativePath)
        {
            relativePath = starMapSpritePath;
            if (string.IsNullOrEmpty(starMapSpritePath))
            {
                Debug.LogWarning("[HyperdriveState] Star map sprite path is null or empty.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs when spriteTransferer finishes a transfer on this instance; the requester id is
        /// passed along so only the matching listener uses the sprite.
        /// </summary>
        void OnStarMapSpriteReceived(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning($"[HyperdriveState] Received null star map sprite transfer {transferId}.");
                return;
            }
            receivedSprite = sprite;
            Signals.Get<StarMapSpriteChangedSignal>().Dispatch(spawnedObject.Id, requesterId, sprite);
        }

        [Server]
        void FetchStarMapList()
        {
            Signals.Get<UniverseLoader.RequestStarMapListSignal>().Dispatch(Guid.NewGuid(), newStarMapList =>
            {
                if (newStarMapList == null)
                {
                    starMapList = null;
                    return;
                }
                var ids = newStarMapList.AsValueEnumerable().Select(item => item.id).ToList();
                starMapList = string.Join(";", ids); // Serialize IDs into a single string
            });
        }

        void StarMapListChangedHook(string oldValue, string newValue)
        {
            Signals.Get<StarMapListChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Answers synchronously with this instance's value; these handlers don't check a target
        /// id, so every subscribed instance invokes the callback.
        /// </summary>
        void OnCurrentLocationRequested(Action<string> callback)
        {
            callback.Invoke(currentLocation);
        }

        void OnPreviousLocationRequested(Action<string> callback)
        {
            callback.Invoke(previousLocation);
        }

        void OnJumpingToRequested(Action<string> callback)
        {
            callback.Invoke(jumpingTo);
        }

        #endregion

        #endregion

        #region Saving/Loading

        /// <summary>
        /// Preparation is saved only as a bool, so the countdown is lost; loading a prepared save
        /// restarts it at the full preparedDurationSeconds. The special procedure state and labels
        /// are not saved.
        /// </summary>
        void OnSaveHyperdriveDataRequested(Action<HyperdriveSaveData> callback)
        {
            var data = new HyperdriveSaveData
            {
                charge = charge,
                prepared = hyperjumpPreparation.PreparationState == HyperjumpPreparationState.Prepared,
                jumpingTo = jumpingTo,
                starMapId = starMapId,
                currentLocation = currentLocation,
                previousLocation = previousLocation
            };
            callback.Invoke(data);
        }

        /// <summary>
        /// Applied only on the server and only when the snapshot options include the player ship.
        /// </summary>
        void OnLoadHyperdriveDataRequested(HyperdriveSaveData data, LoadSnapshotOptions options)
        {
            if (!isServer)
            {
                return;
            }
            if (!options.playerShip)
            {
                return;
            }

            // Wait for the star map to be loaded before applying the rest of the hyperdrive state
            SetStarMap(data.starMapId, null, () =>
            {
                OnLoadHyperdriveDataAfterStarMapLoaded(data);
            });
        }

        /// <summary>
        /// Applies charge and preparation first, then reconciles hyperspace in one of three ways.
        /// If the ship is jumping now but the save isn't, it exits to the saved location with no
        /// effect. If the save is jumping but the ship isn't, it sets the saved location and starts
        /// a jump without checks; that jump sets charge to 0 and preparation to Unprepared after
        /// the loaded values. Otherwise both fields are copied.
        /// </summary>
        void OnLoadHyperdriveDataAfterStarMapLoaded(HyperdriveSaveData data)
        {
            SetHyperdriveCharge(data.charge);
            UpdatePreparationState(prepared: data.prepared);
            if (!string.IsNullOrEmpty(jumpingTo) && string.IsNullOrEmpty(data.jumpingTo))
            {
                CancelHyperjump();
                ExitHyperspace(data.currentLocation, true).Forget();
            }
            else if (string.IsNullOrEmpty(jumpingTo) && !string.IsNullOrEmpty(data.jumpingTo))
            {
                SetStarMapCurrentLocation(data.currentLocation);
                var triggerHyperjumpCue = new TriggerHyperjumpCue
                {
                    locationId = data.jumpingTo,
                    hyperspaceVideoId = _settings.defaultHyperspaceVideoId,
                    performValidationChecks = false
                };
                TriggerHyperjump(triggerHyperjumpCue);
            }
            else
            {
                SetStarMapCurrentLocation(data.currentLocation);
                SetJumpingTo(data.jumpingTo);
            }
            // Restores the saved previous location last, since SetStarMapCurrentLocation above has
            // already moved the old current location into it.
            previousLocation = data.previousLocation;
        }

        #endregion
    }
}
