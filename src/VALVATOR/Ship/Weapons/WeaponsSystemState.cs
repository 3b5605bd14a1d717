/*
 * Keeps a ship's weapons state on the server and mirrors it to clients through Mirror sync vars
 * and sync dictionaries keyed by launcher id. Initialize fills the per-launcher dictionaries from
 * config and starts a once-a-second loop that scales the current range by the lower of the weapons
 * system's power and health fractions. Each synced value's changes are forwarded as deVoid signals
 * tagged with this ship's object id, and RefreshHooks can replay them all. Commands arrive as JSON
 * cues through global signals, and inventory changes update current ammo for every launcher whose
 * weapon uses the changed item.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Inventory;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Ship.Inventory;
using VALVATOR.Ship.Systems;
using VALVATOR.Weapons;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Ship.Weapons
{
    public partial class WeaponsSystemState : NetworkBehaviour
    {
        #region Fields
        /// <summary>
        /// Every incoming signal handler compares its target id against this id so only the
        /// matching ship reacts, and every outgoing signal carries it.
        /// </summary>
        [SerializeField] private CoreTypes.IdentifiableObject spawnedObject;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private PowerController powerController;
        [SerializeField] private InventoryState inventoryState;
        
        /// <summary>
        /// Written only through UpdateCurrentWeaponsRange and never exceeds maxWeaponsRange; the
        /// hook turns each change into a CurrentWeaponsRangeChangedSignal.
        /// </summary>
        [SerializeField, SyncVar(hook = nameof(CurrentWeaponsRangeChangedHook))]
        private float currentWeaponsRange;
        
        [SerializeField, SyncVar(hook = nameof(MaxWeaponsRangeChangedHook))]
        private float maxWeaponsRange;

        /// <summary>
        /// All seven dictionaries use the same launcher ids as keys, filled together in Initialize,
        /// so a launcher id found in one can be looked up in the others.
        /// </summary>
        [SerializeField] private SyncDictionaryString loadedWeaponIdDict;
        [SerializeField] private SyncDictionaryString loadedWeaponLabelDict;
        [SerializeField] private SyncDictionaryInt currentAmmoDict;
        [SerializeField] private SyncDictionaryInt maxAmmoDict;
        [SerializeField] private SyncDictionaryString ammoLabelsDict;
        [SerializeField] private SyncDictionaryFloat firingWindUpTimeDict;
        [SerializeField] private SyncDictionaryFloat firingCooldownDict;
        
        /// <summary>
        /// Milliseconds between range recalculations in SlowUpdateAsync.
        /// </summary>
        private const int SlowUpdateInterval = 1_000;
        /// <summary>
        /// Frames to wait before the first recalculation.
        /// </summary>
        private const int SlowUpdateFrameStagger = 41;

        /// <summary>
        /// Server-only and not synced; maps launcher id to the ammo item id of its loaded weapon,
        /// storing an empty string when no ammo id was found so values are never null.
        /// </summary>
        private readonly Dictionary<string, string> _ammoIdByLauncherId = new();
        
        /// <summary>
        /// Assigned only in Initialize.
        /// </summary>
        private ShipWeaponSystemConfig _settings;
        private const string SystemId = "Weapons";
        #endregion
        
        #region Public methods
        public float MaxWeaponsRange => maxWeaponsRange;

        /// <summary>
        /// Raised on the server with the cue's target id, the launcher id and the chosen target
        /// system; subscribers decide what firing actually does.
        /// </summary>
        public event Action<int, string, WeaponTarget> FireWeaponRequested;
        #endregion

        #region Private methods
        /// <summary>
        /// Each dictionary's add and change actions share one hook, so the first insert and later
        /// updates both produce the same signal.
        /// </summary>
        private void Awake()
        {
            loadedWeaponIdDict.OnItemChangedAction += LoadedWeaponIdChangedHook;
            loadedWeaponIdDict.OnItemAddedAction += LoadedWeaponIdChangedHook;
            loadedWeaponLabelDict.OnItemChangedAction += LoadedWeaponLabelChangedHook;
            loadedWeaponLabelDict.OnItemAddedAction += LoadedWeaponLabelChangedHook;
            currentAmmoDict.OnItemChangedAction += AmmoChangedHook;
            currentAmmoDict.OnItemAddedAction += AmmoChangedHook;
            maxAmmoDict.OnItemChangedAction += MaxAmmoChangedHook;
            maxAmmoDict.OnItemAddedAction += MaxAmmoChangedHook;
            ammoLabelsDict.OnItemChangedAction += AmmoLabelChangedHook;
            ammoLabelsDict.OnItemAddedAction += AmmoLabelChangedHook;
            firingWindUpTimeDict.OnItemChangedAction += FiringWindUpTimeChangedHook;
            firingWindUpTimeDict.OnItemAddedAction += FiringWindUpTimeChangedHook;
            firingCooldownDict.OnItemChangedAction += FiringCooldownChangedHook;
            firingCooldownDict.OnItemAddedAction += FiringCooldownChangedHook;
            
            Signals.Get<SetMaxWeaponsRangeCommandSignal>().AddListener(CmdSetMaxWeaponsRange);
            Signals.Get<FireWeaponCommandSignal>().AddListener(CmdRequestFireWeapon);
            Signals.Get<InventoryState.InventorySlotAndItemChangedSignal>().AddListener(OnInventoryChanged);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveMaxWeaponsRangeSignal>().AddListener(OnSaveMaxWeaponsRangeRequested);
            Signals.Get<RequestLoadMaxWeaponsRangeSignal>().AddListener(OnLoadMaxWeaponsRangeRequested);
        }

        /// <summary>
        /// Signals.Get returns shared signal instances, so the listeners added in Awake must be
        /// removed here or a destroyed instance would keep receiving them.
        /// </summary>
        private void OnDestroy()
        {
            loadedWeaponIdDict.OnItemChangedAction -= LoadedWeaponIdChangedHook;
            loadedWeaponIdDict.OnItemAddedAction -= LoadedWeaponIdChangedHook;
            loadedWeaponLabelDict.OnItemChangedAction -= LoadedWeaponLabelChangedHook;
            loadedWeaponLabelDict.OnItemAddedAction -= LoadedWeaponLabelChangedHook;
            currentAmmoDict.OnItemChangedAction -= AmmoChangedHook;
            currentAmmoDict.OnItemAddedAction -= AmmoChangedHook;
            maxAmmoDict.OnItemChangedAction -= MaxAmmoChangedHook;
            maxAmmoDict.OnItemAddedAction -= MaxAmmoChangedHook;
            ammoLabelsDict.OnItemChangedAction -= AmmoLabelChangedHook;
            ammoLabelsDict.OnItemAddedAction -= AmmoLabelChangedHook;
            firingWindUpTimeDict.OnItemChangedAction -= FiringWindUpTimeChangedHook;
            firingWindUpTimeDict.OnItemAddedAction -= FiringWindUpTimeChangedHook;
            firingCooldownDict.OnItemChangedAction -= FiringCooldownChangedHook;
            firingCooldownDict.OnItemAddedAction -= FiringCooldownChangedHook;
            
            Signals.Get<SetMaxWeaponsRangeCommandSignal>().RemoveListener(CmdSetMaxWeaponsRange);
            Signals.Get<FireWeaponCommandSignal>().RemoveListener(CmdRequestFireWeapon);
            Signals.Get<InventoryState.InventorySlotAndItemChangedSignal>().RemoveListener(OnInventoryChanged);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveMaxWeaponsRangeSignal>().RemoveListener(OnSaveMaxWeaponsRangeRequested);
            Signals.Get<RequestLoadMaxWeaponsRangeSignal>().RemoveListener(OnLoadMaxWeaponsRangeRequested);
        }

        /// <summary>
        /// Replays every dictionary entry and both ranges as signals; the range hooks ignore
        /// oldValue, so passing the same value twice is enough to re-dispatch it.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            loadedWeaponIdDict.RefreshAllItems();
            loadedWeaponLabelDict.RefreshAllItems();
            currentAmmoDict.RefreshAllItems();
            maxAmmoDict.RefreshAllItems();
            ammoLabelsDict.RefreshAllItems();
            firingWindUpTimeDict.RefreshAllItems();
            firingCooldownDict.RefreshAllItems();
            
            CurrentWeaponsRangeChangedHook(currentWeaponsRange, currentWeaponsRange);
            MaxWeaponsRangeChangedHook(maxWeaponsRange, maxWeaponsRange);
        }

        /// <summary>
        /// Sets the maximum range first, so it is in place even when the config lists no launchers,
        /// then adds one entry per launcher to every dictionary and finally starts the range loop.
        /// </summary>
        [Server]
        internal void Initialize(ShipWeaponSystemConfig shipWeaponSystemConfig)
        {
            _settings = shipWeaponSystemConfig;
            SetMaxWeaponsRange(shipWeaponSystemConfig.maxWeaponsRange);
            foreach (var launcher in _settings.launchers)
            {
                loadedWeaponIdDict.Add(launcher.id, launcher.loadedWeapon);
                // Falls back to an empty label when the weapon lookup fails.
                var label = GetLabelForWeaponId(launcher.loadedWeapon);
                loadedWeaponLabelDict.Add(launcher.id, label);
                var ammoId = GetAmmoIdForWeaponId(launcher.loadedWeapon);
                // For example, a launcher whose weapon has ammoId "shell" maps to "shell", while
                // one whose weapon lookup failed maps to an empty string.
                _ammoIdByLauncherId[launcher.id] = ammoId ?? string.Empty;
                // Starting ammo comes from the ship's inventory quantity of that item, not from
                // the launcher config; with no ammo id it starts at 0.
                var currentAmmo = ammoId != null ? inventoryState.GetQuantityForItemId(ammoId) : 0;
                var maxAmmo = launcher.maxAmmo;
                currentAmmoDict.Add(launcher.id, currentAmmo);
                maxAmmoDict.Add(launcher.id, maxAmmo);
                ammoLabelsDict.Add(launcher.id, launcher.ammoLabel);
                firingWindUpTimeDict.Add(launcher.id, launcher.firingWindUpTime);
                firingCooldownDict.Add(launcher.id, launcher.firingCooldown);
            }
            
            // Fire-and-forget; the loop ends on its own when this component is destroyed.
            SlowUpdateAsync().Forget();
        }

        [Server]
        private async UniTaskVoid SlowUpdateAsync()
        {
            // The token is cancelled on destroy, which cancels whichever delay is pending and
            // stops the loop.
            var ct = this.GetCancellationTokenOnDestroy();
            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken:ct);
            
            while (!ct.IsCancellationRequested)
            {
                UpdateCurrentWeaponsRange();
                await UniTask.Delay(SlowUpdateInterval, cancellationToken:ct);
            }
        }

        /// <summary>
        /// Server only; the new quantity is copied into every launcher that uses the changed item,
        /// e.g. two launchers both mapped to the same ammo id both get a quantity of 12 when that
        /// item changes to 12.
        /// </summary>
        private void OnInventoryChanged(int targetObjectId, InventorySlotAndItem item)
        {
            if (!isServer) { return; }
            if (spawnedObject.Id != targetObjectId) { return; }
            foreach (var (launcherId, ammoItemId) in _ammoIdByLauncherId)
            {
                // The ContainsKey check keeps Set limited to launchers that Initialize added.
                if (ammoItemId == item.id && currentAmmoDict.ContainsKey(launcherId))
                {
                    currentAmmoDict.Set(launcherId, item.quantity);
                }
            }
        }

        /// <summary>
        /// The label is filled only if the RequestWeaponSignal handler invokes the callback during
        /// Dispatch; otherwise the initial empty string is returned.
        /// </summary>
        [Server]
        private static string GetLabelForWeaponId(string weaponId)
        {
            var weaponLabel = string.Empty;
            Signals.Get<RequestWeaponSignal>().Dispatch(weaponId, foundWeapon =>
            {
                if (foundWeapon == null)
                {
                    Debug.LogError($"[WeaponSystemState] Failed to find \"weapon\" with ID {weaponId}");
                    return;
                }
                
                weaponLabel = foundWeapon.config.label;
            });
            
            return weaponLabel;
        }

        [Server]
        private static string GetAmmoIdForWeaponId(string weaponId)
        {
            // Stays null when the lookup fails or never calls back, which Initialize treats as a
            // launcher with no ammo.
            string ammoId = null;
            Signals.Get<RequestWeaponSignal>().Dispatch(weaponId, foundWeapon =>
            {
                if (foundWeapon == null)
                {
                    Debug.LogError($"[WeaponSystemState] Failed to find \"weapon\" with ID {weaponId} when resolving ammo ID");
                    return;
                }
                
                ammoId = foundWeapon.config.ammoId;
            });
            
            return ammoId;
        }

        /// <summary>
        /// Returns null when the launcher has no weapon id, or when the weapon lookup does not call
        /// back with a result during Dispatch.
        /// </summary>
        [Server]
        public Weapon GetLoadedWeaponForLauncherId(string launcherId)
        {
            loadedWeaponIdDict.TryGet(launcherId, out var weaponId);
            
            if (weaponId == null)
            {
                Debug.LogError($"[WeaponSystemState] Failed to find \"weapon\" with ID {launcherId}");
                return null;
            }
            
            Weapon weapon = null;
            Signals.Get<RequestWeaponSignal>().Dispatch(weaponId, result =>
            {
                weapon = result;
            });
            return weapon;
        }

        /// <summary>
        /// Range follows the weaker of power and health. Example: power 0.8, health 0.5, max 1000
        /// gives min 0.5 and a current range of 500; fractions outside 0 to 1 are clamped so the
        /// result stays between 0 and the maximum.
        /// </summary>
        [Server]
        private void UpdateCurrentWeaponsRange()
        {
            var powerPercent = powerController.GetPowerPercentForSystem(SystemId);
            var healthPercent = systemHealthController.GetHealthPercentForSystem(SystemId);
            var rangePercent = Mathf.Clamp01(Mathf.Min(powerPercent, healthPercent));
            var newCurrentWeaponsRange = Mathf.Clamp(rangePercent * maxWeaponsRange, 0, maxWeaponsRange);
            // Assigning through the Network-prefixed property instead of the field is what marks
            // the SyncVar for sending and runs its hook.
            NetworkcurrentWeaponsRange = newCurrentWeaponsRange;
        }
        
        private void CurrentWeaponsRangeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CurrentWeaponsRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        private void SetMaxWeaponsRange(float newValue)
        {
            // Negative maximums become 0, and the current range is recomputed at once instead of
            // waiting for the next loop tick.
            NetworkmaxWeaponsRange = Mathf.Max(0, newValue);
            UpdateCurrentWeaponsRange();
        }
        
        /// <summary>
        /// Any client may call this because authority is not required; the object id check picks
        /// the ship, and malformed JSON is only logged.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMaxWeaponsRange(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                SetMaxWeaponsRange(cue.value);
                return;
            }
            Debug.LogError($"[WeaponsLauncherState] Failed to parse Set Max Weapons Range cue: {data}");
        }

        [Server]
        private void RequestFireWeapon(int targetId, string launcherId, WeaponTarget targetSystem)
        {
            FireWeaponRequested?.Invoke(targetId, launcherId, targetSystem);
        }
        
        /// <summary>
        /// Also reachable without authority; the cue names the launcher, the target id and a
        /// numeric target system.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestFireWeapon(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            if (JsonHelper.TryDeserializeObject<FireWeaponCue>(data, out var cue))
            {
                // Undefined numeric values fall back to 0, e.g. a cue with targetSystem 99 is
                // fired at WeaponTarget 0 if 99 is not a defined member.
                WeaponTarget targetSystem = 0;
                if (Enum.IsDefined(typeof(WeaponTarget), cue.targetSystem))
                {
                    targetSystem = (WeaponTarget)cue.targetSystem;
                }
                else
                {
                    // Explicitly handle invalid enum cases
                    Debug.LogWarning($"Invalid target system value: {cue.targetSystem}");
                    targetSystem = 0;
                }
                // The cue's own targetId is forwarded, not targetObjectId, which only selected
                // this ship.
                RequestFireWeapon(cue.targetId, cue.launcherId, targetSystem);
                return;
            }
            Debug.LogError($"[WeaponsLauncherState] Failed to parse Fire Weapon cue: {data}");
        }
        
        /// <summary>
        /// Dispatches the new maximum so listeners can show it alongside the current range.
        /// </summary>
        private void MaxWeaponsRangeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<MaxWeaponsRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// Each per-launcher hook forwards the ship id, launcher id and new value, so listeners
        /// must filter by ship id themselves.
        /// </summary>
        private void LoadedWeaponIdChangedHook(string key, string value)
        {
            Signals.Get<LoadedWeaponIdChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        private void LoadedWeaponLabelChangedHook(string key, string value)
        {
            Signals.Get<LoadedWeaponLabelChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        private void AmmoChangedHook(string key, int value)
        {
            Signals.Get<AmmoChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        private void MaxAmmoChangedHook(string key, int value)
        {
            Signals.Get<MaxAmmoChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        private void AmmoLabelChangedHook(string key, string value)
        {
            Signals.Get<AmmoLabelChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        private void FiringWindUpTimeChangedHook(string key, float value)
        {
            Signals.Get<FireWeaponWindUpChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        private void FiringCooldownChangedHook(string key, float value)
        {
            Signals.Get<FireWeaponCooldownChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        /// <summary>
        /// Hands back the configured maximum, not the power- and health-scaled current range.
        /// </summary>
        private void OnSaveMaxWeaponsRangeRequested(Action<float> callback)
        {
            callback.Invoke(maxWeaponsRange);
        }
        
        /// <summary>
        /// Applies only on the server and only for player ship snapshots; going through
        /// SetMaxWeaponsRange clamps the value and refreshes the current range.
        /// </summary>
        private void OnLoadMaxWeaponsRangeRequested(float value, LoadSnapshotOptions options)
        {
            if (!isServer) { return; }
            if (!options.playerShip) { return; }
            SetMaxWeaponsRange(value);
        }
        #endregion
    }
}
