/*
 * Runs an NPC's combat state on a Mirror server and mirrors the results to clients through
 * SyncVars, a synced weapons list and a client RPC. Config values are applied once through
 * Initialize, and string cues arriving as global signals can change the attack permission, range
 * or state at runtime. Damage events pick an attacker to fight, and extra attackers wait in a
 * queue ranked by the damage each has dealt. Each server Update checks whether the current target
 * is gone, then switches to the queue's top attacker or falls back to Engage, telling the motion
 * state either way.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using Template.Scripts.Utilities;
using Mirror;
using UnityEngine;
using ZLinq;

namespace VALVATOR.NPCs.Combat
{
    public partial class NpcCombatState : NetworkBehaviour
    {
        [SerializeField]
        SpawnedObject spawnedObject;
        [SerializeField]
        NpcCombat combat;
        [SerializeField]
        NpcMotionState motionState;
        [SerializeField]
        NpcHealthState healthState;
        [SerializeField]
        SyncListString weaponsList;

        [Space(10), SyncVar, SerializeField, ReadOnly]
        bool canAttack = false;
        [SyncVar, SerializeField, ReadOnly]
        float weaponsRange;
        /// <summary>
        /// Only this int is synced for the state; clients rebuild currentCombatState from it in
        /// OnCombatStateIntChanged, so the enum field is never sent over the network itself.
        /// </summary>
        [SyncVar(hook = nameof(OnCombatStateIntChanged))]
        int _combatStateInt;
        [SerializeField, ReadOnly]
        CharacterCombatStateEnum currentCombatState;
        /// <summary>
        /// Only the id is synced; the resolved target reference and the attack queue are kept
        /// separately on the server.
        /// </summary>
        [SyncVar, SerializeField, ReadOnly]
        int targetId;
        [SerializeField, ReadOnly]
        SpawnedObject target;
        /// <summary>
        /// Maps each waiting attacker to the damage it has dealt so far, and the highest total is
        /// chosen when the current target is lost.
        /// </summary>
        [Space(10), SerializeField]
        SerializedDictionary<SpawnedObject, float> queuedAttackTargets = new SerializedDictionary<SpawnedObject, float>();

        public SpawnedObject SpawnedObject { get => spawnedObject; }
        public SyncListString WeaponsList { get => weaponsList; }
        public bool CanAttack { get => canAttack; }
        public float WeaponsRange { get => weaponsRange; }
        public CharacterCombatStateEnum CurrentCombatState { get => currentCombatState; }
        public int TargetId { get => targetId; }
        public SpawnedObject Target { get => target; }

        void Awake() {
            // OnDestroy removes this handler and every signal listener added here, so a destroyed
            // NPC leaves no callbacks behind on the health state or the global signals.
            spawnedObject.NpcHealthState.OnDamaged += OnDamaged;

            // setup listeners
            Signals.Get<CharacterSetCanAttackCommandSignal>().AddListener(CmdSetCanAttack);
            Signals.Get<CharacterSetCombatStateCommandSignal>().AddListener(CmdSetCombatState);
            Signals.Get<CharacterSetWeaponsRangeCommandSignal>().AddListener(CmdSetWeaponsRange);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        void OnDestroy() {
            spawnedObject.NpcHealthState.OnDamaged -= OnDamaged;

            // cleanup listeners
            Signals.Get<CharacterSetCanAttackCommandSignal>().RemoveListener(CmdSetCanAttack);
            Signals.Get<CharacterSetCombatStateCommandSignal>().RemoveListener(CmdSetCombatState);
            Signals.Get<CharacterSetWeaponsRangeCommandSignal>().RemoveListener(CmdSetWeaponsRange);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        /// <summary>
        /// Replays the state hook with the current value, so listeners can get
        /// CharacterCombatStateChangedSignal again without the value changing.
        /// </summary>
        void RefreshHooks(int targetObjectId) {
            if (spawnedObject.Id != targetObjectId) { return; }

            OnCombatStateIntChanged(_combatStateInt, _combatStateInt);
        }

        [Server]
        internal void Initialize(NpcCombatConfig combatConfig)
        {
            SetCanAttack(combatConfig.CanAttack);
            SetWeaponsRange(combatConfig.WeaponsRange);
            SetWeapons(combatConfig.weapons);
            // Enum.Parse<T> is case-sensitive and throws on a name the enum does not define, so a
            // bad initialState string stops initialization before combat.Initialize runs.
            var initialState = Enum.Parse<CharacterCombatStateEnum>(combatConfig.initialState);
            SetCombatState(initialState);

            combat.Initialize(spawnedObject);
        }

        void Update() {
            if (!isServer) { return; }
            HandleLossOfTarget();
        }

        [Server]
        void HandleLossOfTarget() {
            // exit if still engaged
            if (currentCombatState != CharacterCombatStateEnum.Attack) { return; }
            // A target with no CharacterHealthState counts as still engaged and is never dropped
            // here.
            if (target != null && (target.CharacterHealthState == null || target.CharacterHealthState.Alive)) { return; }

            // check attack targets queue for inactive/expired targets and remove them from the list
            List<SpawnedObject> toRemove = new List<SpawnedObject>();
            foreach (var pair in queuedAttackTargets) {
                if (pair.Key == null || pair.Key.CharacterHealthState == null || !pair.Key.CharacterHealthState.Alive) {
                    toRemove.Add(pair.Key);
                }
            }
            foreach (var item in toRemove) {
                queuedAttackTargets.Remove(item);
            }

            // check the queue for any active attack targets, and go attack those
            if (queuedAttackTargets.Count > 0) {
                // Picks the attacker with the highest damage total: if A dealt 10 then 5 (15) and
                // B dealt 12, A becomes the target.
                var newTarget = queuedAttackTargets.AsValueEnumerable().OrderByDescending(x => x.Value).First().Key;
                if (newTarget != null && newTarget.CharacterHealthState != null && newTarget.CharacterHealthState.Alive) {
                    SetTarget(newTarget.Id);
                    motionState.OnCombatTargetAcquired(newTarget.Id);
                    return;
                }
                else {
                    // This branch drops the chosen entry and returns, so retargeting waits for the
                    // next Update.
                    queuedAttackTargets.Remove(newTarget);
                    return;
                }
            }

            // otherwise go back to "Engage"
            SetCombatState(CharacterCombatStateEnum.Engage);
            motionState.OnCombatTargetLost();
        }

        void ClearAttackTargetQueue() {
            queuedAttackTargets.Clear();
        }

        public bool IsReadyToFire() {
            if (spawnedObject != null && spawnedObject.NpcHealthState != null && spawnedObject.NpcHealthState.Alive &&
                canAttack && currentCombatState == CharacterCombatStateEnum.Attack && healthState != null && healthState.WeaponsOnline &&
                target != null && target.CharacterHealthState != null && target.CharacterHealthState.Alive && target.transform != null) {
                // Compares squared lengths to avoid a square root: with a range of 50 the limit is
                // 2500, so a target 40 away (1600) is in range.
                return (transform.position - target.transform.position).sqrMagnitude <= weaponsRange * weaponsRange;
            }
            return false;
        }

        /// <summary>
        /// A hit while in Engage picks the attacker as the target and switches to Attack. In any
        /// other state, a new attacker is added to the queue, and a known one has this damage added
        /// to its total.
        /// </summary>
        void OnDamaged(SpawnedObject source, float damage) {
            // do nothing if not set to attack
            if (!canAttack) { return; }

            // do nothing if damage source is null or same as self
            if (source == null || source == spawnedObject) { return; }

            // do nothing if attacker is dead
            if (source.CharacterHealthState == null || !source.CharacterHealthState.Alive) { return; }

            // do nothing if already attacking that target
            if (currentCombatState == CharacterCombatStateEnum.Attack && target == source) { return; }

            // if not in an attack mode, set the target and go into attack mode
            if (currentCombatState == CharacterCombatStateEnum.Engage) {
                SetTarget(source.Id);
                SetCombatState(CharacterCombatStateEnum.Attack);
                motionState.OnCombatTargetAcquired(source.Id);
                return;
            }
            // we are already in an attack state, so we add a new attack target to the queue (or update accordingly)
            if (queuedAttackTargets.ContainsKey(source)) {
                queuedAttackTargets[source] += damage;
                return;
            }
            queuedAttackTargets.Add(source, damage);
        }

        #region CmdSetCanAttack
        /// <summary>
        /// Mirror allows any client to call this Command because requiresAuthority is false, and
        /// the body then runs on the server.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetCanAttack(int targetObjectId, string data) {
            if (spawnedObject.Id != targetObjectId) { return; }

            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cue) ) {
                SetCanAttack(cue.value);
                return;
            }

            Debug.LogError("[NpcCombatState] Failed to parse Character Set Can Attack cue: " + data);
            return;
        }

        [Server]
        void SetCanAttack(bool? value)
        {
            // A missing value becomes false, so a cue without a value turns attacking off.
            canAttack = value.GetValueOrDefault();
        }
        #endregion

        #region CmdSetCombatState
        [Command(requiresAuthority = false)]
        void CmdSetCombatState(int targetObjectId, string data) {
            if (spawnedObject.Id != targetObjectId) { return; }

            if (JsonHelper.TryDeserializeObject<SetStateCue>(data, out var cue)) {
                if (string.IsNullOrEmpty(cue.state)) { return; }

                // TryParse ignores case and also accepts numeric strings, so a cue such as "42"
                // parses but fails IsDefined and is rejected.
                if (!Enum.TryParse(cue.state, true, out CharacterCombatStateEnum newState) || !Enum.IsDefined(typeof(CharacterCombatStateEnum), newState)) {
                    Debug.LogError("[NpcCombatState] Failed to parse Character Set Combat State cue: " + data);
                    return;
                }

                // we update the state and target here manually (rather than calling SetCombatState)
                // because we need to set the target before switching the state
                // so the NPC has an actual target to attack

                // if we  just assigned a target to attack, we need to clear the attack target queue
                ClearAttackTargetQueue();

                // if a target is included, set it besides the state
                if (cue.Id.HasValue && newState == CharacterCombatStateEnum.Attack) {
                    var newTargetId = cue.Id.Value;

                    if (newTargetId == spawnedObject.Id) {
                        Debug.LogWarning($"[NpcCombatState] Unable to attack target with ID {newTargetId} because that's this NPC.", gameObject);
                        return;
                    }

                    // if the ID is -1, set attack target to player ship ID
                    if (newTargetId == -1) {
                        newTargetId = SpawnedObject.GetPlayerShipId();
                    }
                    SetTarget(newTargetId);
                }

                SetCombatState(newState);
                return;
            }

            Debug.LogError("[NpcCombatState] Failed to parse Character Set Combat State cue: " + data);
        }

        [Server]
        void SetTarget(int newTargetId) {
            if (newTargetId == spawnedObject.Id) {
                Debug.LogWarning($"[NpcCombatState] Unable to attack target with ID {newTargetId} because that's this NPC.", gameObject);
                return;
            }

            targetId = newTargetId;
            // If no object has this id, target becomes null while targetId keeps the requested id.
            target = SpawnedObject.GetSpawnedObjectById(targetId);

            // remove the new target from the attack target queue (if it exists)
            if (target == null) { return; }
            // Removing the new target from the queue means it is not counted again as a waiting
            // attacker.
            queuedAttackTargets.Remove(target);
        }

        [Server]
        void SetCombatState(CharacterCombatStateEnum newCombatState) {
            currentCombatState = newCombatState;
            // The enum field is set directly because this path runs on the server, while clients
            // get the value through the SyncVar hook.
            _combatStateInt = (int)newCombatState;
        }

        /// <summary>
        /// Mirror calls this hook when the synced int changes, and RefreshHooks calls it too. It
        /// casts the int back to the enum and then sends CharacterCombatStateChangedSignal with the
        /// NPC's id.
        /// </summary>
        void OnCombatStateIntChanged(int oldValue, int newValue) {
            currentCombatState = (CharacterCombatStateEnum)newValue;

            Signals.Get<CharacterCombatStateChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        #endregion

        #region Client RPC
        [Server]
        public void NotifyNpcAttack()
        {
            ClientRpcNotifyNpcAttack();
        }

        [ClientRpc]
        void ClientRpcNotifyNpcAttack()
        {
            Signals.Get<CharacterAttackEventSignal>().Dispatch(spawnedObject.Id);
        }
        #endregion

        #region CmdSetWeaponsRange
        [Command(requiresAuthority = false)]
        void CmdSetWeaponsRange(int targetObjectId, string data) {
            if (spawnedObject.Id != targetObjectId) { return; }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue) ) {
                SetWeaponsRange(cue.value);
                return;
            }

            Debug.LogError("[NpcCombatState] Failed to parse Character Set Weapons Range cue: " + data);
            return;
        }

        [Server]
        void SetWeaponsRange(float? value)
        {
            // A missing value uses NpcCombatConfig.DefaultWeaponsRange, and negative values are
            // clamped, so -5 becomes 0.
            weaponsRange = Mathf.Max(0, value ?? NpcCombatConfig.DefaultWeaponsRange);
        }
        #endregion

        #region Server Utility
        [Server]
        void SetWeapons(List<string> weaponsToSet)
        {
            foreach (var item in weaponsToSet)
            {
                weaponsList.Add(item);
            }
        }
        #endregion
        #region Gizmos
        void OnDrawGizmosSelected()
        {
            // Draws a red line to the target in the editor while the NPC is selected and
            // attacking.
            if (currentCombatState == CharacterCombatStateEnum.Attack && transform != null && target != null && target.transform != null) {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.position, target.transform.position);
            }
        }
        #endregion

        #region Cue Classes
        [System.Serializable]
        public class SetStateCue {
            public string state;
            public int? Id;
        }
        #endregion
    }
}
