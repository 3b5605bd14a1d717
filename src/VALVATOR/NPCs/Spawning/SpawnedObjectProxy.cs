/*
 * Links to a SpawnedObject and copies its Id, giving a second identifiable object that reports the
 * same id.
 */
using System.Diagnostics.CodeAnalysis;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using Mirror;
using UnityEngine;

namespace VALVATOR.NPCs.Spawning
{
    public class SpawnedObjectProxy : IdentifiableObject
    {
        [SerializeField][ReadOnly] private SpawnedObject linkedSpawnedObject;
        
        public void LinkToSpawnedObject(SpawnedObject spawnedObject)
        {
            linkedSpawnedObject = spawnedObject;
            SetId(spawnedObject.Id);
        }

        /// <summary>
        /// The empty override replaces the base id-change handling entirely.
        /// </summary>
        protected override void OnIdChanged(int oldValue, int newValue)
        {
        }
    }
}
