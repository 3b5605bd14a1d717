/*
 * Registers each spawned character in a static list that the spawn relay and the query service
 * search by id, guid, player-ship flag or label. The server assigns the id, guid and owning
 * SpawnManager in OnSpawned, and any id other than -1 adds the object to the list. Despawn
 * requests arrive as signals, are matched against this object's character id or Id, and are
 * forwarded as queue signals. A death sends a client RPC and schedules a staggered destroy.
 * Despawn acts at most once per object: it announces CharacterDespawnedSignal, leaves the list
 * and, on the server, tells SpawnManager to drop the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Combat;
using VALVATOR.Weapons;
using deVoid.Utils;
using Mirror;
using UnityEngine;
using ZLinq;

namespace VALVATOR.NPCs.Spawning
{
    [DisallowMultipleComponent]
    public class SpawnedObject : IdentifiableObject
    {
        /// <summary>
        /// Shared by all instances; OnIdChanged adds to it and Despawn removes from it.
        /// </summary>
        public static readonly List<SpawnedObject> AllSpawnedObjects = new();
        
        [SerializeField] private bool isPlayerShip;
        [SerializeField] private CharacterStateBase characterState;
        [SerializeField] private NpcAppearanceState npcAppearanceState;
        [SerializeField] private CharacterHealthBase characterHealthState;
        [SerializeField] private NpcHealthState npcHealthState;
        [SerializeField] private NpcMotionState npcMotionState;
        [SerializeField] private NpcCombatState npcCombatState;
        [SerializeField] private NpcAffiliationState npcAffiliationState;
        /// <summary>
        /// Typed as MonoBehaviour so any component can be assigned; it receives hits only if it
        /// implements IWeaponHitConsumer.
        /// </summary>
        [SerializeField] private MonoBehaviour damageHandler;

        public bool IsPlayerShip => isPlayerShip;
        public CharacterStateBase CharacterState => characterState;
        public NpcAppearanceState NpcAppearanceState => npcAppearanceState;
        public CharacterHealthBase CharacterHealthState => characterHealthState;
        public NpcHealthState NpcHealthState => npcHealthState;
        public NpcMotionState NpcMotionState => npcMotionState;
        public NpcCombatState NpcCombatState => npcCombatState;
        public NpcAffiliationState NpcAffiliationState => npcAffiliationState;

        private SpawnManager _spawnManager;
        private const float DestroyDelay = 10.0f;
        /// <summary>
        /// On death the destroy waits 10 s plus one 1/60 s step per bucket across 24 buckets,
        /// spreading characters that die together over about 0.38 s.
        /// </summary>
        private const int DestroyStaggerBuckets = 24;
        private const float DestroyStaggerStep = 1f / 60f;
        /// <summary>
        /// Set by Despawn; it also stops OnDied from repeating the RPC and the destroy.
        /// </summary>
        private bool _despawned;

        protected override void Awake()
        {
            base.Awake();
            // Every instance listens to the same signals, and each handler filters down to the
            // object whose ids match.
            Signals.Get<DespawnCharacterRequestedSignal>().AddListener(DespawnCharacter);
            Signals.Get<DeleteCharacterCommandSignal>().AddListener(CmdRequestDespawnCharacterByDynamicId);

            if (npcHealthState != null)
            {
                // OnDiedServer is hooked only when a health state is assigned; objects without one
                // have no death handling here.
                npcHealthState.OnDiedServer += OnDied;
            }
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Signals.Get<DespawnCharacterRequestedSignal>().RemoveListener(DespawnCharacter);
            Signals.Get<DeleteCharacterCommandSignal>().RemoveListener(CmdRequestDespawnCharacterByDynamicId);

            if (npcHealthState != null)
            {
                npcHealthState.OnDiedServer -= OnDied;
            }
            
            // Destruction also despawns, so an object destroyed without dying still leaves the
            // registry and notifies listeners; the flag makes this a no-op after an earlier
            // despawn.
            Despawn();
        }

        protected override void RefreshHooks(int targetObjectId)
        {
            // Requests for other objects are ignored, so only the matching object runs the base
            // hook refresh.
            if (Id != targetObjectId)
            {
                return;
            }
            
            base.RefreshHooks(targetObjectId);
        }

        protected override void OnIdChanged(int oldValue, int newValue)
        {
            // -1 is treated as no id, and the Contains check prevents duplicates when the id
            // changes more than once.
            if (newValue != -1 && !AllSpawnedObjects.Contains(this))
            {
                AllSpawnedObjects.Add(this);
            }
            
            base.OnIdChanged(oldValue, newValue);
        }

        [Server]
        public void OnSpawned(int newId, Guid newGuid, SpawnManager spawnManager)
        {
            // The SpawnManager stored here is the one Despawn later tells to remove this id.
            SetId(newId);
            SetGuid(newGuid);
            _spawnManager = spawnManager;
        }

        [Server]
        public void ChangeGuid(Guid newGuid)
        {
            SetGuid(newGuid);
        }

        private void DespawnCharacter(string characterId)
        {
            // The signal fires on every peer, but only the server instance queues the despawn.
            if (!isServer)
            {
                return;
            }

            if (characterState == null)
            {
                return;
            }

            if (characterId != characterState.CharacterId)
            {
                return;
            }

            // Queues the despawn rather than running it; the listener decides when it happens.
            Signals.Get<QueueDespawnByCharacterIdSignal>().Dispatch(characterId);
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestDespawnCharacterByDynamicId(int targetObjectId)
        {
            // Every instance receives the delete signal, and only the one whose Id matches queues
            // it.
            if (targetObjectId != Id)
            {
                return;
            }
            
            Signals.Get<QueueDespawnByDynamicIdSignal>().Dispatch(targetObjectId);
        }

        [Server]
        public void ApplyWeaponHit(SpawnedObject source, Vector3 impactPoint, Weapon details,
            WeaponTarget targetSystem)
        {
            if (damageHandler != null && damageHandler is IWeaponHitConsumer consumer)
            {
                consumer.ApplyWeaponHit(source, impactPoint, details, targetSystem);
            }
        }

        [Server]
        public void ExecuteDespawnRpc()
        {
            DespawnRpc();
        }

        [Server]
        private void OnDied()
        {
            if (_despawned)
            {
                return;
            }

            DespawnRpc();
            // The RPC runs Despawn on clients, while the game object itself is destroyed only
            // after the staggered delay.
            Destroy(gameObject, GetStaggeredDestroyDelay(DestroyDelay));
        }

        private float GetStaggeredDestroyDelay(float baseDelay)
        {
            // Abs keeps negative ids in range; for example, id 50 gives bucket 2 and a delay of 10
            // + 2/60 ≈ 10.033 s.
            var bucket = Mathf.Abs(id) % DestroyStaggerBuckets;
            return baseDelay + bucket * DestroyStaggerStep;
        }
        
        [ClientRpc]
        private void DespawnRpc()
        {
            Despawn();
        }

        private void Despawn()
        {
            if (_despawned)
            {
                return;
            }

            _despawned = true;
            
            Signals.Get<CharacterDespawnedSignal>().Dispatch(id);
            AllSpawnedObjects.Remove(this);

            if (isServer)
            {
                // _spawnManager stays null on instances that never received OnSpawned, and the
                // null-conditional skips them.
                _spawnManager?.RemoveObject(id);   
            }
        }

        public static SpawnedObject GetSpawnedObjectById(int id)
        {
            return AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(x => x.Id == id);
        }

        public static SpawnedObject GetSpawnedObjectByGuid(Guid guid)
        {
            return AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(x => x.Guid == guid);
        }
        
        public static int GetPlayerShipId()
        {
            // Returns 0 when no player ship is registered.
            return AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(x => x.IsPlayerShip)?.Id ?? 0;
        }

        /// <summary>
        /// Returns the first spawned object whose NpcAffiliationState.Labels contains the given label
        /// (case-insensitive). Returns null if no match is found.
        /// </summary>
        public static SpawnedObject GetSpawnedObjectWithLabel(string label)
        {
            // When several objects share a label, the first one in registry order wins.
            return AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(x => x.NpcAffiliationState != null &&
                x.NpcAffiliationState.Labels.AsValueEnumerable()
                    .Any(l => string.Equals(l, label, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
