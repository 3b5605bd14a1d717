/*
 * Answers count, health and position queries about characters by label. Each query scans
 * SpawnedObject's static registry and matches any entry in NpcAffiliationState.Labels
 * case-insensitively; health and position use the first match.
 */
using System.Linq;
using VALVATOR.CoreTypes;
using UnityEngine;
using ZLinq;

namespace VALVATOR.NPCs.Spawning
{
    public sealed class SpawnedObjectQueryService : ISpawnedObjectQueryService
    {
        public int CountByLabel(string label)
        {
            // Objects without an affiliation state are never counted.
            return SpawnedObject.AllSpawnedObjects.AsValueEnumerable().Count(x => x.NpcAffiliationState != null && x.NpcAffiliationState.Labels.AsValueEnumerable()
                .Any(l => string.Equals(l, label, System.StringComparison.OrdinalIgnoreCase)));
        }

        public float HealthByLabel(string label)
        {
            var spawnedObject = SpawnedObject.AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(x => x.NpcAffiliationState != null && x.NpcAffiliationState.Labels.AsValueEnumerable()
                    .Any(l => string.Equals(l, label, System.StringComparison.OrdinalIgnoreCase)));
            
            if (spawnedObject != null && spawnedObject.NpcHealthState != null)
            {
                return spawnedObject.NpcHealthState.Health;
            }

            Debug.Log($"[SpawnedObjectQueryService] No character found with label: {label}");
            // -1 marks that no labelled object was found or that it has no health state.
            return -1.0f;
        }

        public (bool, Vector3) PositionByLabel(string label)
        {
            var spawnedObject = SpawnedObject.AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(x => x.NpcAffiliationState != null && x.NpcAffiliationState.Labels.AsValueEnumerable()
                .Any(l => string.Equals(l, label, System.StringComparison.OrdinalIgnoreCase)));
            
            if (spawnedObject != null)
            {
                // Returns the raw world position, without the y/z exchange that the spawn relay
                // applies.
                return (true, spawnedObject.transform.position);
            }

            Debug.Log($"[SpawnedObjectQueryService] No character found with label: {label}");
            return (false, Vector3.zero);
        }
    }
}
