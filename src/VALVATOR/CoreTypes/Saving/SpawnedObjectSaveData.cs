/*
 * Records one spawned object's identity, placement, health and shields, motion and combat state,
 * and its label, enemy and scan lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class SpawnedObjectSaveData {
        public string characterId;
        public Guid guid;
        public string name;
        public string classification;
        public bool commSignal;
        public float size;
        public Vector3 position;
        public Vector3 rotation;
        public float maxHealth;
        public float health;
        public float maxShields;
        public float shields;

        // Motion data
        public CharacterMotionStateEnum motionState;
        /// <summary>
        /// Nullable, so the absence of a target can be stored as null.
        /// </summary>
        public Guid? motionTargetGuid;
        public Guid? towedByGuid;
        public Vector3 targetPoint;
        /// <summary>
        /// Has no initializer, so a new instance holds null here while the lists below start empty.
        /// </summary>
        public List<Vector3> waypoints;

        // Combat data
        public CharacterCombatStateEnum combatState;
        public Guid? combatTargetGuid;

        public List<string> labels = new();
        public List<string> enemies = new();
        public List<Guid> identifiedBy = new();
        public List<Guid> deepScannedBy = new();
    }
}
