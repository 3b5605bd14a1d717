/*
 * Binds this object to a ship once one exists. It polls every five frames for ShipController
 * instances, and the polling is cancelled if this object is destroyed. It then picks the ship
 * whose Id matches the "Assigned Ship ID" session pref, falling back to index 0 of the found ships
 * when the pref is absent (-1) or matches none. Finally it hands that ship's id, its SpawnedObject
 * character name and its sensor sprite to the required AssignedShip component.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.Config;
using VALVATOR.NPCs.Spawning;
using UnityEngine;

namespace VALVATOR.Ship
{
    [RequireComponent(typeof(AssignedShip))]
    public class AutoAssignToShip : MonoBehaviour
    {
        private void Start()
        {
            AssignToShip().Forget();
        }

        private async UniTaskVoid AssignToShip()
        {
            var assignedObject = GetComponent<AssignedShip>();

            ShipController[] ships = null;
            
            while ((ships = FindObjectsByType<ShipController>()).Length == 0)
                await UniTask.DelayFrame(5, cancellationToken: this.GetCancellationTokenOnDestroy());

            int id = SessionPrefs.GetInt("Assigned Ship ID", -1);

            ShipController targetShip = null;

            if (id == -1)
            {
                Debug.LogWarning("Assigned ship ID not found.  Assigning to first ship.");
                targetShip = ships[0];
            }
            else
            {
                foreach (var item in ships)
                {
                    if (item.Id == id)
                    {
                        targetShip = item;
                        break;
                    }
                }

                // A pref that names no existing ship also falls back to index 0, but unlike the -1
                // case it logs no warning.
                if (targetShip == null)
                {
                    targetShip = ships[0];
                }
            }
            
            Debug.Log($"Assigning to ship {targetShip.name} with ID {targetShip.Id}", gameObject);
            
            // The chosen ship must carry a SpawnedObject, because its character and appearance
            // state are read on the next line.
            var spawnedObject = targetShip.GetComponent<SpawnedObject>();
            
            assignedObject.SetId(targetShip.Id, spawnedObject.CharacterState.CharacterName, spawnedObject.NpcAppearanceState.SensorSprite);
        }
    }
}
