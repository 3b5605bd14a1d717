/*
 * Turns fire requests raised by the weapons system state into shots against other spawned objects,
 * spending ammo from inventory. Initialize sets the combat object and configures the weapons
 * system. While enabled, the controller handles FireWeaponRequested and checks the target, the
 * loaded weapon and the ammo in that order, stopping with an error at the first failure. It then
 * registers a Firing alert, fires through FireWeaponInternal and removes one round.
 */
using VALVATOR.CoreTypes;
using VALVATOR.Weapons;
using VALVATOR.NPCs.Combat;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Inventory;
using VALVATOR.Scripting;
using UnityEngine;
using VALVATOR.Config;

namespace VALVATOR.Ship.Weapons
{
    public class ShipWeaponsController : CombatBase
    {
        /// <summary>
        /// Distinct from the SpawnedObject set in Initialize. This serialized field supplies the id
        /// that alert cues are registered against.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private WeaponsSystemState weaponsSystemState;
        [SerializeField] private InventoryState inventoryState;

        public float MaxWeaponsRange => weaponsSystemState.MaxWeaponsRange;
        
        private void OnEnable()
        {
            weaponsSystemState.FireWeaponRequested += OnFireWeaponRequested;
        }

        private void OnDisable()
        {
            weaponsSystemState.FireWeaponRequested -= OnFireWeaponRequested;
        }

        public void Initialize(ShipWeaponSystemConfig shipWeaponSystemConfig, SpawnedObject spawnedObject)
        {
            // The parameter shadows the spawnedObject field, so this assigns SpawnedObject and
            // leaves the serialized field untouched.
            SpawnedObject = spawnedObject;
            
            weaponsSystemState.Initialize(shipWeaponSystemConfig);
        }
        
        private void OnFireWeaponRequested(int attackTargetId, string launcherId, WeaponTarget targetSystem)
        {
            SpawnedObject target = SpawnedObject.GetSpawnedObjectById(attackTargetId);
            if (target == null)
            {
                Debug.LogError($"[ShipWeaponsController] Target with ID {attackTargetId} not found");
                return;
            }

            Weapon weaponToFire = weaponsSystemState.GetLoadedWeaponForLauncherId(launcherId);
            if (weaponToFire == null)
            {
                Debug.LogError($"[ShipWeaponsController] Could not find loaded weapon in launcher {launcherId}");
                return;
            }

            // Ammo is looked up by the weapon's ammo item id, and any quantity above zero allows a
            // shot. For example, 1 round fires and leaves 0, so the next request stops here with
            // an error.
            int quantityRemaining = inventoryState.GetQuantityForItemId(weaponToFire.config.ammoId);
            if (quantityRemaining <= 0)
            {
                Debug.LogError($"[ShipWeaponsController] No ammo for weapon {weaponToFire.config.id}");
                return;
            }

            FireWeapon(target, weaponToFire, targetSystem);
        }

        private void FireWeapon(SpawnedObject target, Weapon weaponToFire, WeaponTarget targetSystem)
        {
            // Message example: a weapon labelled Torpedo aimed at a character named Raider gives
            // "Firing to Torpedo at Raider".
            Cue.CreateAndExecute("Alerts.RegisterEvent", new Alerts.AlertsState.RegisterEventCue {
                    type = "Firing", value = "Firing to " + weaponToFire.config.label + " at " + target.CharacterState.CharacterName
                },
                spawnedObject.Id);

            FireWeaponInternal(target, weaponToFire, targetSystem);

            // Exactly one round is removed per shot, after FireWeaponInternal returns.
            inventoryState.RemoveItems(weaponToFire.config.ammoId, 1);
        }

    }
}
