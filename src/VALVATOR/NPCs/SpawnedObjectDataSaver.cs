/*
 * Answers save requests by packing this NPC's identity, transform, health, motion, combat and
 * affiliation state into one SpawnedObjectSaveData and passing it back through the request's
 * callback. Listening starts in Awake and stops in OnDestroy, so a destroyed NPC no longer
 * receives the signal. The scan lists hold object IDs, and each one is looked up as a
 * SpawnedObject so its Guid can be saved instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.NPCs.Spawning;
using EditorAttributes;

namespace VALVATOR.NPCs
{
	public class SpawnedObjectDataSaver : MonoBehaviour
	{
		[SerializeField] private SpawnedObject   spawnedObject;
		[SerializeField] private CharacterStateBase characterState;

		/// <summary>
		/// Keeps the latest snapshot so it can be inspected; every request replaces it.
		/// </summary>
		[SerializeField, ReadOnly] private SpawnedObjectSaveData spawnedObjectData;

		private void Awake()
		{
			Signals.Get<RequestSaveSpawnedObjectDataSignal>().AddListener(OnSaveSpawnedObjectDataRequested);
		}

		private void OnDestroy()
		{
			Signals.Get<RequestSaveSpawnedObjectDataSignal>().RemoveListener(OnSaveSpawnedObjectDataRequested);
		}

		private void OnSaveSpawnedObjectDataRequested(Action<SpawnedObjectSaveData> callback)
		{
			// Motion and combat states may be absent; their targets then stay null and are saved
			// as null Guids.
			var motionTargetObject = spawnedObject.NpcMotionState?.Target;
			var combatTargetObject = spawnedObject.NpcCombatState?.Target;
			var identifiedByGuids = new List<Guid>();
			// Each runtime ID is resolved to its SpawnedObject so the same kind of Guid is saved
			// as the guid field of every object.
			foreach (var identifiedById in characterState.IdentifiedBy)
			{
				var spawnedObjectIdentifiedBy = SpawnedObject.GetSpawnedObjectById(identifiedById);
				identifiedByGuids.Add(spawnedObjectIdentifiedBy.Guid);
			}
			var deepScannedByGuids = new List<Guid>();
			foreach (var identifiedById in characterState.DeepScannedBy)
			{
				var spawnedObjectIdentifiedBy = SpawnedObject.GetSpawnedObjectById(identifiedById);
				deepScannedByGuids.Add(spawnedObjectIdentifiedBy.Guid);
			}

			// Missing components fall back to defaults. An NPC without a health state saves
			// maxHealth, health, maxShields and shields as 100. One without a motion state saves
			// PatrolCircuit, a zero target point and an empty waypoint list.
			spawnedObjectData = new SpawnedObjectSaveData
			{
				characterId = characterState.CharacterId,
				guid = spawnedObject.Guid,
				name = characterState.CharacterName,
				classification = characterState.Classification,
				commSignal = characterState.CommSignal,
				size = characterState.Size,
				position = transform.position,
				rotation = transform.rotation.eulerAngles,
				maxHealth = spawnedObject.NpcHealthState?.MaxHealth ?? 100,
				health = spawnedObject.NpcHealthState?.Health ?? 100,
				maxShields = spawnedObject.NpcHealthState?.MaxShields ?? 100,
				shields = spawnedObject.NpcHealthState?.Shields ?? 100,
				motionState = spawnedObject.NpcMotionState?.CurrentMotionState ?? CharacterMotionStateEnum.PatrolCircuit,
				motionTargetGuid = motionTargetObject != null ? motionTargetObject.Guid : null,
				towedByGuid = spawnedObject.NpcMotionState?.TowingObject?.Guid ?? null,
				targetPoint = spawnedObject.NpcMotionState?.TargetPoint ?? Vector3.zero,
				waypoints = spawnedObject.NpcMotionState?.Waypoints ?? new List<Vector3>(),
				combatState = spawnedObject.NpcCombatState?.CurrentCombatState ?? CharacterCombatStateEnum.NotInCombat,
				combatTargetGuid = combatTargetObject != null ? combatTargetObject.Guid : null,
				labels = spawnedObject.NpcAffiliationState.Labels,
				enemies = spawnedObject.NpcAffiliationState.Enemies,
				identifiedBy = identifiedByGuids,
				deepScannedBy = deepScannedByGuids
			};
			// The callback may be null; the snapshot is still kept in the field.
			callback?.Invoke(spawnedObjectData);
		}
	}
}
