/*
 * Fires a guidance projectile from this object toward a target ship when a guidance signal names
 * this launcher's ship. On Start the component removes itself unless some ViewscreenAttacher
 * exists in the scene. While enabled it listens for the guidance signal. It drops requests that
 * are for another ship, carry no weapon, or target its own ship. It also drops requests whose
 * target is not among the spawned objects. For the rest it instantiates the projectile prefab at
 * this transform and launches it at the target with the weapon. It then dispatches the weapon's
 * launch sound for the ship.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Combat;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Visuals.Viewscreen;
using deVoid.Utils;
using System.Linq;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Motion
{
    public class NavigationGuidanceLauncher : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Transform projectilePrefab;

        private void OnEnable()
        {
            // The listener is added and removed in step with enable and disable, so a disabled or
            // destroyed launcher stops reacting to guidance.
            Signals.Get<HelmState.GuidanceShownSignal>().AddListener(ShowGuidance);
        }

        private void OnDisable()
        {
            Signals.Get<HelmState.GuidanceShownSignal>().RemoveListener(ShowGuidance);
        }

        private void Start()
        {
            // The count is the only thing checked; any attacher anywhere in the scene keeps the
            // component alive.
            ViewscreenAttacher[] viewscreenAttachers = FindObjectsByType<ViewscreenAttacher>(FindObjectsSortMode.None);
            // Only spawn this for the player ship
            if (viewscreenAttachers.Length == 0)
            {
                // Removes only this component, not its GameObject, so the OnDisable unsubscription
                // still runs.
                Destroy(this);
                return;
            }
        }

        private void ShowGuidance(int shipId, int targetId, Weapons.Weapon weapon)
        {
            if (shipId != assignedShip.Id)
                return;
            if (weapon == null)
            {
                return;
            }
            if (assignedShip.Id == targetId)
                return; // Can't point to yourself
            // Linear search over every spawned object on each guidance request; FirstOrDefault
            // yields null when no Id matches, and the null check below catches that.
            var targetSpawnedObject = SpawnedObject.AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(potentialTarget => potentialTarget.Id == targetId);
            if (targetSpawnedObject == null)
            {
                return;
            }

            var sourceSpawnedObject = SpawnedObject.AllSpawnedObjects.AsValueEnumerable().FirstOrDefault(potentialSource => potentialSource.Id == targetId);
            if (sourceSpawnedObject == null)
            {
                return;
            }

            // Launch projectile
            var launchTransform = transform;
            var projPos = launchTransform.position;
            var projRot = launchTransform.rotation;

            // The projectile copies this transform's current position and rotation once at spawn;
            // later movement of the launcher does not move it.
            var projectileObj = Instantiate(projectilePrefab, projPos, projRot);
            projectileObj.name = $"Guidance to {targetSpawnedObject.CharacterState.CharacterName}";
            // If the prefab lacks the controller, the spawned instance stays in the scene
            // unlaunched, and no sound is dispatched.
            var proj = projectileObj.GetComponent<LocalProjectileController>();
            if (proj == null)
            {
                Debug.LogError("[NavigationGuidanceLauncher] LocalProjectileController not found on projectile prefab");
                return;
            }

            proj.Launch(launchTransform, targetSpawnedObject.transform, weapon);

            // Sound is keyed by this ship's Id, not the target's.
            Signals.Get<SoundEffectPlayedSignal>().Dispatch(assignedShip.Id, weapon.config.launchSound);
        }
    }
}
