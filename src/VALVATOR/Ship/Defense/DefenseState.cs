/*
 * Keeps a ship's defense state in Mirror SyncVars: shields up, four shield region levels, damage
 * multiplier, damage absorption, and stealth availability, label, detectability and on/off. It
 * connects that state to the rest of the game through global deVoid signals. Command signals
 * raised on a client become server Commands, which check the target object id, parse a JSON cue
 * and pass the value to ShieldController or StealthController, or to a local server setter. Each
 * SyncVar hook dispatches a matching changed signal, and shield level changes are debounced into
 * one signal. The class also serves top-down ship sprites over a chunked transfer, sends impacts
 * to clients, and answers save and load requests; Initialize must run before any sprite request.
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
using VALVATOR.Networking;
using VALVATOR.Scripting;
using Mirror;
using UnityEngine;
using Template.Scripts.Utilities;

namespace VALVATOR.Ship.Defense
{
    public partial class DefenseState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id filters every command and signal: all DefenseState instances listen to the same
        /// global signals, so each handler ignores calls whose target id is not this ship's.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private ShipController shipController;
        
        [Header("Shields")]
        [SerializeField] private ShieldController shieldController;
        [SyncVar(hook = nameof(ShieldsUpChangedHook))] [SerializeField] private bool shieldsUp;
        /// <summary>
        /// The four region levels share one hook and stay within 0 to MaxIndividualShieldLevel,
        /// because the server clamps them in SetCurrentShieldLevels.
        /// </summary>
        [SyncVar(hook = nameof(AnyShieldLevelChangedHook))] [SerializeField] [Range(0, ShieldConstants.MaxIndividualShieldLevel)] private int frontShields;
        [SyncVar(hook = nameof(AnyShieldLevelChangedHook))] [SerializeField] [Range(0, ShieldConstants.MaxIndividualShieldLevel)] private int backShields;
        [SyncVar(hook = nameof(AnyShieldLevelChangedHook))] [SerializeField] [Range(0, ShieldConstants.MaxIndividualShieldLevel)] private int leftShields;
        [SyncVar(hook = nameof(AnyShieldLevelChangedHook))] [SerializeField] [Range(0, ShieldConstants.MaxIndividualShieldLevel)] private int rightShields;
        /// <summary>
        /// Starts from the config value in Initialize; the server clamps later changes to 0 to 2 in
        /// SetDamageMultiplier.
        /// </summary>
        [SyncVar(hook = nameof(DamageMultiplierChangedHook))] [SerializeField] [Range(0f, 2f)] private float damageMultiplier;
        [SyncVar(hook = nameof(DamageAbsorptionEnabledChangedHook))] [SerializeField, ReadOnly] private bool damageAbsorptionEnabled;
        
        [Header("Stealth")]
        [SerializeField] private StealthController stealthController;
        [SyncVar(hook = nameof(HasStealthChangedHook))] [SerializeField] private bool hasStealth;
        [SyncVar(hook = nameof(StealthLabelChangedHook))] [SerializeField] private string stealthLabel;
        [SyncVar(hook = nameof(StealthDetectabilityChangedHook))] [SerializeField] [Range(0f, 1f)] private float stealthDetectability;
        [SyncVar(hook = nameof(StealthChangedHook))] [SerializeField] private bool stealthOn;
        
        [Header("Ship Image")]
        [SerializeField] private ChunkedSpriteTransferer spriteTransferer;
        /// <summary>
        /// Overwritten by every sprite request with the path that was resolved; receivedSprite
        /// holds the last sprite this instance received.
        /// </summary>
        [SerializeField, ReadOnly] private string shipSpritePath;
        [SerializeField, ReadOnly] private Sprite receivedSprite;
        
        /// <summary>
        /// Delay that gathers a burst of region changes into a single ShieldRegionsChangedSignal.
        /// </summary>
        private const int ShieldLevelsUpdateDebounceMs = 50;
        /// <summary>
        /// Token source for the pending debounced dispatch; it is null when nothing is pending.
        /// </summary>
        private CancellationTokenSource _shieldLevelsUpdateCts;
        
        public float DamageMultiplier => damageMultiplier;
        public bool DamageAbsorptionEnabled => damageAbsorptionEnabled;
        
        private AppearanceConfig _appearanceConfig;
        private DefenseConfig _defenseConfig;
        
        /// <summary>
        /// Command methods are subscribed as signal listeners, so a local dispatch on a client
        /// calls the Command and Mirror sends it to the server; requiresAuthority = false lets any
        /// client do this.
        /// </summary>
        private void Awake()
        {
            spriteTransferer.OnTransferCompleted += OnShipSpriteReceived;
            Signals.Get<SetShieldsUpCommandSignal>().AddListener(CmdSetShieldsUp);
            Signals.Get<IncreaseShieldRegionCommandSignal>().AddListener(CmdIncreaseShieldRegion);
            Signals.Get<EqualizeShieldsCommandSignal>().AddListener(CmdEqualizeShields);
            Signals.Get<SetDamageMultiplierCommandSignal>().AddListener(CmdSetDamageMultiplier);
            Signals.Get<CharacterSetDamageAbsorptionEnabledCommandSignal>().AddListener(CmdSetDamageAbsorptionEnabled);
            Signals.Get<RequestShieldsUpSignal>().AddListener(OnShieldsUpRequested);
            
            Signals.Get<SetStealthOnCommandSignal>().AddListener(CmdSetStealthOn);
            Signals.Get<SetHasStealthCommandSignal>().AddListener(CmdSetHasStealth);
            Signals.Get<SetStealthLabelCommandSignal>().AddListener(CmdSetStealthLabel);
            Signals.Get<SetStealthDetectabilityCommandSignal>().AddListener(CmdSetStealthDetectability);
            Signals.Get<RequestStealthedSignal>().AddListener(OnStealthOnRequested);
            
            Signals.Get<RequestTopDownShipSpriteCommandSignal>().AddListener(CmdRequestTopDownShipSprite);
            
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveDefenseDataSignal>().AddListener(OnSaveDefenseDataRequested);
            Signals.Get<RequestLoadDefenseDataSignal>().AddListener(OnLoadDefenseDataRequested);
        }

        /// <summary>
        /// Unsubscribes every listener that Awake added.
        /// </summary>
        private void OnDestroy()
        {
            spriteTransferer.OnTransferCompleted -= OnShipSpriteReceived;
            Signals.Get<SetShieldsUpCommandSignal>().RemoveListener(CmdSetShieldsUp);
            Signals.Get<IncreaseShieldRegionCommandSignal>().RemoveListener(CmdIncreaseShieldRegion);
            Signals.Get<EqualizeShieldsCommandSignal>().RemoveListener(CmdEqualizeShields);
            Signals.Get<SetDamageMultiplierCommandSignal>().RemoveListener(CmdSetDamageMultiplier);
            Signals.Get<CharacterSetDamageAbsorptionEnabledCommandSignal>().RemoveListener(CmdSetDamageAbsorptionEnabled);
            Signals.Get<RequestShieldsUpSignal>().RemoveListener(OnShieldsUpRequested);
            
            Signals.Get<SetStealthOnCommandSignal>().RemoveListener(CmdSetStealthOn);
            Signals.Get<SetHasStealthCommandSignal>().RemoveListener(CmdSetHasStealth);
            Signals.Get<SetStealthLabelCommandSignal>().RemoveListener(CmdSetStealthLabel);
            Signals.Get<SetStealthDetectabilityCommandSignal>().RemoveListener(CmdSetStealthDetectability);
            Signals.Get<RequestStealthedSignal>().RemoveListener(OnStealthOnRequested);
            
            Signals.Get<RequestTopDownShipSpriteCommandSignal>().RemoveListener(CmdRequestTopDownShipSprite);
            
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveDefenseDataSignal>().RemoveListener(OnSaveDefenseDataRequested);
            Signals.Get<RequestLoadDefenseDataSignal>().RemoveListener(OnLoadDefenseDataRequested);
            
            // Stops a debounced dispatch that is still waiting, so it does not fire after this
            // object is gone.
            CancelPendingShieldLevelsUpdate();
        }

        /// <summary>
        /// Replays the current values by calling each hook directly with the old value equal to the
        /// new one, so listeners that subscribed late get the state.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            ShieldsUpChangedHook(shieldsUp,shieldsUp);
            HasStealthChangedHook(hasStealth,hasStealth);
            StealthLabelChangedHook(stealthLabel, stealthLabel);
            StealthDetectabilityChangedHook(stealthDetectability, stealthDetectability);
            StealthChangedHook(stealthOn,stealthOn);
            
            // The arguments are ignored, because the shield hook reads all four fields itself;
            // this replay also goes through the 50 ms debounce.
            AnyShieldLevelChangedHook(0,0);
            DamageMultiplierChangedHook(damageMultiplier,damageMultiplier);
            DamageAbsorptionEnabledChangedHook(damageAbsorptionEnabled,damageAbsorptionEnabled);
        }
        
        /// <summary>
        /// Stores the configs that later reads depend on: TryGetTopDownShipSpritePath reads
        /// _appearanceConfig, so sprite requests need this call first.
        /// </summary>
        internal void Initialize(DefenseConfig defenseConfig, AppearanceConfig appearanceConfig)
        {
            _appearanceConfig = appearanceConfig;
            _defenseConfig = defenseConfig;
            NetworkdamageMultiplier = _defenseConfig.damageMultiplier;
        }
        
        // ========================================================
        // Shields Up
        
        [Command(requiresAuthority = false)]
        private void CmdSetShieldsUp(int targetObjectId, string data)
        {
            // Runs on the server for any client; commands meant for another ship return here.
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            // The payload is a JSON MultipurposeBoolValueCue. If parsing fails, the error is
            // logged and the state stays as it was; on success the value goes to ShieldController
            // instead of straight into the SyncVar.
            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cue))
            {
                shieldController.SetShieldsUp(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Shields Up cue: {data}");
            }
        }
        
        /// <summary>
        /// Server-only write of the synced flag; ShieldsUpChangedHook then dispatches the new
        /// value.
        /// </summary>
        [Server]
        internal void SetShieldsUp(bool value)
        {
            NetworkshieldsUp = value;
        }
        
        /// <summary>
        /// Dispatches only the new value along with this ship's id; RefreshHooks also calls it
        /// directly.
        /// </summary>
        private void ShieldsUpChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<ShieldsUpChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        // ========================================================
        // Shield Levels
        
        [Command(requiresAuthority = false)]
        private void CmdEqualizeShields(int targetObjectId)
        {
            // Equalizing carries no payload beyond the target id; ShieldController does the work.
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            shieldController.EqualizeShields();
        }
        
        [Command(requiresAuthority = false)]
        private void CmdIncreaseShieldRegion(int targetObjectId, int region)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            // The region arrives over the network as an int and is cast to ShieldRegion before it
            // is passed on.
            shieldController.UserIncreaseShieldRegion((ShieldRegion)region);
        }
        
        /// <summary>
        /// Each of the four levels is clamped on its own. For example, a front level of -3 is
        /// stored as 0, and a level above MaxIndividualShieldLevel is stored as that maximum. The
        /// four writes can each fire the shared hook, and the debounce collapses those calls.
        /// </summary>
        [Server]
        internal void SetCurrentShieldLevels(int front, int back, int left, int right)
        {
            NetworkfrontShields = ClampShieldLevel(front);
            NetworkbackShields = ClampShieldLevel(back);
            NetworkleftShields = ClampShieldLevel(left);
            NetworkrightShields = ClampShieldLevel(right);
        }

        [Server]
        private static int ClampShieldLevel(int level)
        {
            return Mathf.Clamp(level, 0, ShieldConstants.MaxIndividualShieldLevel);
        }

        /// <summary>
        /// Debounce: each call cancels the dispatch still waiting and starts a new 50 ms wait, so
        /// only the last change in a burst dispatches. For example, four region updates in one
        /// frame lead to one signal that carries all four final values.
        /// </summary>
        private void AnyShieldLevelChangedHook(int oldValue, int newValue)
        {
            CancelPendingShieldLevelsUpdate();
            _shieldLevelsUpdateCts = new CancellationTokenSource();
            var token = _shieldLevelsUpdateCts.Token;
            UniTask.Void(async () =>
            {
                // A newer change or OnDestroy cancels the token, so Delay throws
                // OperationCanceledException; that is the expected path and is swallowed.
                try
                {
                    // DelayType.DeltaTime counts scaled frame time, so the wait follows
                    // Time.timeScale.
                    await UniTask.Delay(ShieldLevelsUpdateDebounceMs, DelayType.DeltaTime, PlayerLoopTiming.Update, token);
                    // Makes sure the fields are read and listeners are invoked on Unity's main
                    // thread.
                    await UniTask.SwitchToMainThread(); 
                    
                    // The list order is front, back, left, right; listeners of
                    // ShieldRegionsChangedSignal receive it in that order.
                    List<int> regions =
                        new() { frontShields, backShields, leftShields, rightShields };
                    Signals.Get<ShieldRegionsChangedSignal>().Dispatch(spawnedObject.Id, regions);
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Can be called when nothing is pending, because of the null check. Cancel comes before
        /// Dispose so the waiting delay sees the cancellation, and disposed-object errors from
        /// either call are ignored.
        /// </summary>
        private void CancelPendingShieldLevelsUpdate()
        {
            if (_shieldLevelsUpdateCts == null) return;
            try { _shieldLevelsUpdateCts.Cancel(); } catch (ObjectDisposedException) { }
            try { _shieldLevelsUpdateCts.Dispose(); } catch (ObjectDisposedException) { }
            _shieldLevelsUpdateCts = null;
        }

        // ========================================================
        private void OnShieldsUpRequested(Action<bool> callback)
        {
            // Answers a query with this instance's current value. The signal carries no object id,
            // so every listening instance invokes the callback.
            callback(shieldsUp);
        }
        
        // ========================================================
        // Damage Absorption
        
        [Server]
        private void SetDamageMultiplier(float value)
        {
            // Keeps the multiplier between 0 and 2; for example, 2.5 becomes 2 and -1 becomes 0.
            NetworkdamageMultiplier = Mathf.Clamp(value, 0f, 2f);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetDamageMultiplier(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            // The payload is a JSON MultipurposeFloatValueCue; this value is set directly here
            // instead of going through a controller.
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                SetDamageMultiplier(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Damage Multiplier cue: {data}");
            }
        }
        
        private void DamageMultiplierChangedHook(float oldValue, float newValue)
        {
            Signals.Get<DamageMultiplierChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Server]
        private void SetDamageAbsorptionEnabled(bool newValue)
        {
            // Server-only write; DamageAbsorptionEnabledChangedHook then dispatches the change.
            NetworkdamageAbsorptionEnabled = newValue;
        }

        [Command(requiresAuthority = false)]
        private void CmdSetDamageAbsorptionEnabled(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            // Parses a bool cue and writes the flag directly; a bad payload is logged and ignored.
            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cue))
            {
                SetDamageAbsorptionEnabled(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Damage Absorption Enabled cue: {data}");
            }
        }
        
        private void DamageAbsorptionEnabledChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterDamageAbsorptionEnabledChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        // ========================================================
        // Stealth

        [Command(requiresAuthority = false)]
        private void CmdSetStealthOn(int targetObjectId, string data)
        {
            // Follows the same pattern as the shield command: the id filter, then a bool cue
            // forwarded to StealthController.
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cue))
            {
                stealthController.SetStealthOn(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Stealth On cue: {data}");
            }
        }
        
        /// <summary>
        /// Server-only entry point that writes the synced stealth flag.
        /// </summary>
        [Server]
        internal void SetStealthOn(bool value)
        {
            NetworkstealthOn = value;
        }
        
        private void StealthChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<StealthOnChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetHasStealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cue))
            {
                stealthController.SetHasStealth(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Has Stealth cue: {data}");
            }
        }
        
        /// <summary>
        /// Like OnShieldsUpRequested, it replies with this instance's current stealth flag and has
        /// no id filter.
        /// </summary>
        private void OnStealthOnRequested(Action<bool> callback)
        {
            callback(stealthOn);
        }
        
        /// <summary>
        /// Server-only write; HasStealthChangedHook dispatches the new value.
        /// </summary>
        [Server]
        internal void SetHasStealth(bool value)
        {
            NetworkhasStealth = value;
        }
        
        private void HasStealthChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<HasStealthChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetStealthLabel(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            // The label arrives as a JSON MultipurposeStringValueCue and goes to
            // StealthController.
            if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out var cue))
            {
                stealthController.SetStealthLabel(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Stealth Label cue: {data}");
            }
        }
        
        /// <summary>
        /// Server-only write of the synced label.
        /// </summary>
        [Server]
        internal void SetStealthLabel(string value)
        {
            NetworkstealthLabel = value;
        }
        
        private void StealthLabelChangedHook(string oldValue, string newValue)
        {
            Signals.Get<StealthLabelChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetStealthDetectability(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            // The detectability arrives as a float cue and goes to StealthController.
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                stealthController.SetStealthDetectability(cue.value);
            }
            else
            {
                Debug.LogError($"[DefenseState] Failed to parse Set Stealth Detection Range Up cue: {data}");
            }
        }
        
        /// <summary>
        /// Stores the value as given; the inspector's Range of 0 to 1 only limits editing in the
        /// editor.
        /// </summary>
        [Server]
        internal void SetStealthDetectability(float value)
        {
            NetworkstealthDetectability = value;
        }
        
        private void StealthDetectabilityChangedHook(float oldValue, float newValue)
        {
            Signals.Get<StealthDetectabilityChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        // ========================================================
        // Ship Image
        
        [Command(requiresAuthority = false)]
        private void CmdRequestTopDownShipSprite(int targetObjectId, Guid requesterId, NetworkConnectionToClient sender = null)
        {
            // Mirror fills sender on the server with the calling client's connection. The request
            // is dropped if it targets another ship, has no sender, has an empty requester id, or
            // if no sprite path can be found.
            if (spawnedObject.Id != targetObjectId) return;
            if (sender == null) return;
            if (requesterId == Guid.Empty) return;
            // The out argument writes the resolved path into the shipSpritePath field.
            if (!TryGetTopDownShipSpritePath(out shipSpritePath)) return;
            
            // Sprite loading is handed off through a signal with a callback. The lambda captures
            // sender and requesterId, so the finished sprite goes back only to the client that
            // asked, tagged for the requester.
            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(shipSpritePath,
                sprite => OnShipTopDownSpriteReceivedForTarget(sender, requesterId, sprite));
        }
        
        [Server]
        private void OnShipTopDownSpriteReceivedForTarget(NetworkConnectionToClient target, Guid requesterId, Sprite sprite)
        {
            // Nothing is sent if the connection or the sprite is missing. Forget starts the
            // asynchronous chunked send without waiting for it.
            if (target == null || sprite == null) return;
            spriteTransferer.SendSpriteToTargetForRequester(target, sprite, requesterId).Forget();
        }
        
        /// <summary>
        /// Returns false and logs a warning when the appearance config has no top-down sprite path;
        /// otherwise it returns the path from the config.
        /// </summary>
        private bool TryGetTopDownShipSpritePath(out string relativePath)
        {
            relativePath = null;
            relativePath = _appearanceConfig.topDownSprite;
            if (string.IsNullOrEmpty(relativePath))
            {
                Debug.LogWarning($"[DefenseState] Cannot resolve top-down ship sprite for ship {spawnedObject?.Id} because the ship's appearance config doesn't have a top-down sprite path.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called when the chunked transferer finishes receiving a sprite. A null sprite is logged
        /// and dropped, otherwise it is cached and dispatched with the requester id so the
        /// requesting listener can match it.
        /// </summary>
        private void OnShipSpriteReceived(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning($"[DefenseState] Received null top-down ship sprite transfer {transferId}.");
                return;
            }
            receivedSprite = sprite;
            Signals.Get<TopDownShipSpriteChangedSignal>().Dispatch(spawnedObject.Id, requesterId, sprite);
        }
        
        // ========================================================
        // Impact

        [Server]
        public void OnImpact(Vector3 impactDirection)
        {
            // Server entry point; the impact direction is sent to every client through the
            // ClientRpc.
            ClientRpcOnImpact(impactDirection);
        }

        [ClientRpc]
        private void ClientRpcOnImpact(Vector3 impactDirection)
        {
            // Runs on each client and turns the RPC into a local ShipImpactSignal for this ship.
            Signals.Get<ShipImpactSignal>().Dispatch(spawnedObject.Id, impactDirection);
        }
        
        // ========================================================
        // Save & Load
        
        private void OnSaveDefenseDataRequested(Action<DefenseSaveData> callback)
        {
            // Saves only the shield flag and the four stealth fields; shield levels, damage
            // multiplier and damage absorption are not part of the snapshot.
            var data = new DefenseSaveData
            {
                shieldsUp = shieldsUp,
                hasStealth = hasStealth,
                stealthLabel = stealthLabel,
                stealthDetectability = stealthDetectability,
                stealthOn = stealthOn,
            };
            callback(data);
        }

        /// <summary>
        /// Applies a loaded snapshot only on the server and only when options.playerShip is set.
        /// Values go through the same controller calls the commands use, not through the setters
        /// directly.
        /// </summary>
        private void OnLoadDefenseDataRequested(DefenseSaveData data, LoadSnapshotOptions options)
        {
            if (!isServer)
            {
                return;
            }
            
            if (!options.playerShip)
            {
                return;
            }

            shieldController.SetShieldsUp(data.shieldsUp);
            stealthController.SetHasStealth(data.hasStealth);
            stealthController.SetStealthLabel(data.stealthLabel);
            stealthController.SetStealthDetectability(data.stealthDetectability);
            // Turning stealth on is applied last, after availability, label and detectability have
            // been restored.
            stealthController.SetStealthOn(data.stealthOn);
        }
    }
}
