/*
 * Runs an NPC's combat through two timed loops that Initialize starts. One loop checks every
 * second for enemies within an aggro range scaled by each target's detectability. It picks one at
 * random and issues cues to aggro on it and follow it. The other loop runs every 0.3 seconds: it
 * cools down each held weapon and fires the ready ones at the combat state's target. Weapons are
 * requested per id through a signal, so the list fills only as callbacks return. Both loops end at
 * their next check once the component is destroyed or its object is inactive.
 */
namespace VALVATOR.NPCs.Combat
{
    using System.Collections.Generic;
    using VALVATOR.CoreTypes;
    using VALVATOR.NPCs.Spawning;
    using VALVATOR.Scripting;
    using VALVATOR.Setup;
    using VALVATOR.Weapons;
    using Cysharp.Threading.Tasks;
    using deVoid.Utils;
    using EditorAttributes;
    using Mirror;
    using UnityEngine;
    using ZLinq;
    using ExtensionMethods;
    using VALVATOR.Networking;
    using System;

    public class NpcCombat : CombatBase
    {
        [SerializeField] private NpcMotionState npcMotionState;
        [SerializeField] private SyncListString weaponList;
        private const float CheckAggroRangeInterval = 1f;
        private const float AttackUpdateInterval = 0.3f;
        [Space(10)]
        [SerializeField, ReadOnly]
        private List<Weapon> weapons = new();

        private NpcCombatState _npcCombatState;
        private NpcAffiliationState _npcAffiliationState;

        /// <summary>
        /// This must run before the loops, since they read the cached states. Calling it again
        /// starts another pair of loops and requests every weapon again.
        /// </summary>
        public void Initialize(SpawnedObject spawnedObject)
        {
            SpawnedObject = spawnedObject;
            _npcCombatState = spawnedObject.NpcCombatState;
            _npcAffiliationState = spawnedObject.NpcAffiliationState;

            foreach (var weaponId in weaponList.StringList)
            {
                InitWeapon(weaponId);
            }

            CheckAggroRange().Forget();
            AttackUpdate().Forget();
        }

        private void InitWeapon(string weaponId)
        {
            // The callback may arrive later. A null result is dropped, so a failed request leaves
            // no gap in the list.
            Signals.Get<RequestWeaponSignal>().Dispatch(weaponId, weapon =>
            {
                if (weapon == null) return;
                weapons.Add(weapon);
            });
        }

        private async UniTask AttackUpdate()
        {
            while (this != null && gameObject.activeInHierarchy)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(AttackUpdateInterval));

                // While time is paused, cooldowns do not advance.
                if (!TimeState.TimeRunning) continue;

                foreach (var weapon in weapons)
                {
                    // Every weapon cools down on each tick, even when the combat state is not
                    // ready, so weapons reach readiness while the NPC is holding fire.
                    weapon.ReduceCooldown(AttackUpdateInterval);
                    if (!_npcCombatState.IsReadyToFire() || !weapon.ReadyToFire) continue;
                    FireWeapon(weapon);
                }
            }
        }

        private void FireWeapon(Weapon weaponToFire, WeaponTarget targetSystem = WeaponTarget.Weapon)
        {
            FireWeaponInternal(_npcCombatState.Target, weaponToFire, targetSystem);
            _npcCombatState.NotifyNpcAttack();
        }

        private async UniTask CheckAggroRange()
        {
            var id = _npcCombatState.SpawnedObject.Id;

            var targetIds = new List<int>();

            while (this != null && gameObject.activeInHierarchy)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(CheckAggroRangeInterval));

                if (!EligibleToAggro()) continue;

                targetIds.Clear();

                foreach (var potentialTarget in SpawnedObject.AllSpawnedObjects)
                {
                    if (potentialTarget == _npcCombatState.SpawnedObject) continue;
                    if (potentialTarget == null) continue;
                    // A candidate counts only if one of its labels matches one of this NPC's
                    // enemies. A candidate without affiliation state yields false through the null
                    // fallback.
                    if (!_npcAffiliationState.Enemies.AsValueEnumerable().Any(enemy => (potentialTarget.NpcAffiliationState?.Labels.Contains(enemy)) ?? false))
                        continue;

                    // Squared lengths are compared, which avoids a square root. For example, an
                    // aggro range of 10 and detectability of 0.5 give 5, so a target 6 away (36 ≥
                    // 25) is skipped. A detectability of 0 excludes every target.
                    var squaredDistance = (potentialTarget.transform.position - transform.position).sqrMagnitude;
                    var normalizedAggroRange = npcMotionState.AggroRange * potentialTarget.CharacterState.Detectability;
                    if (squaredDistance >= normalizedAggroRange * normalizedAggroRange) continue;

                    targetIds.Add(potentialTarget.Id);
                }

                if (targetIds.Count <= 0) continue;

                // The target is chosen at random among those in range, not by distance.
                var targetId = targetIds.GetRandomItem();
                Cue.CreateAndExecute("Character.SetCombatState",
                    new
                    {
                        state = CharacterCombatStateEnum.Aggro,
                        Id = targetId
                    }, id);

                // set move state if not already moving
                if (SpawnedObject.NpcMotionState?.CurrentMotionState != CharacterMotionStateEnum.Move &&
                    SpawnedObject.NpcMotionState?.CurrentMotionState != CharacterMotionStateEnum.Follow ||
                    SpawnedObject.NpcMotionState.TargetId != targetId)
                {
                    // Here && binds before ||, so this cue is issued when the NPC is neither
                    // moving nor following, or when it follows a different target.
                    Cue.CreateAndExecute("Character.SetMotionState",
                        new
                        {
                            state = CharacterMotionStateEnum.Follow,
                            Id = targetId
                        }, id);
                }
            }
        }

        private bool EligibleToAggro()
        {
            // Aggro requires the combat state None, so once the NPC is aggroed the scan stops
            // retargeting until that state changes.
            return TimeState.TimeRunning &&
                   _npcCombatState != null &&
                   _npcAffiliationState != null &&
                   _npcCombatState.CanAttack &&
                   _npcCombatState.CurrentCombatState == CharacterCombatStateEnum.None;
        }
    }
}
