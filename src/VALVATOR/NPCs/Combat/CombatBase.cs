/*
 * Fires a weapon from the shooter on the server. It picks the launch point nearest the target,
 * then instantiates and network-spawns the weapon prefab there. It then launches the copy through
 * the controller that matches the weapon type, with blasters sending two more delayed bolts.
 * Afterwards Fire is called on the weapon and an incoming-fire alert is raised for the target.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Weapons;
using ExtensionMethods;
using Mirror;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class CombatBase : MonoBehaviour
    {
        private List<Transform> _launchPoints = new();
        private int _launchPointIndex;
        protected SpawnedObject SpawnedObject;

        public void SetLaunchPoints(List<Transform> launchPoints)
        {
            // Keeps the caller's list itself rather than a copy, so later changes to that list
            // affect selection.
            _launchPoints = launchPoints;
        }

        private Transform GetNextLaunchPoint()
        {
            if (_launchPoints.Count == 0)
            {
                return transform;
            }

            var launchPoint = _launchPoints[_launchPointIndex];
            // Round-robin: with three points, successive calls return indices 0, 1, 2, 0.
            _launchPointIndex = (_launchPointIndex + 1) % _launchPoints.Count;
            return launchPoint;
        }

        private Transform GetNearestLaunchPoint(Vector3 position)
        {
            if (_launchPoints.Count == 0)
            {
                return transform;
            }

            var closestDistance = float.PositiveInfinity;
            Transform closestPoint = null;
            foreach (var point in _launchPoints)
            {
                // Squared distances avoid a square root. The strict less-than keeps the first of
                // several equally near points.
                var sqrDistance = (position - point.position).sqrMagnitude;
                if (sqrDistance < closestDistance)
                {
                    closestDistance = sqrDistance;
                    closestPoint = point;
                }
            }

            // Falls back to this object's own transform if no distance came out below infinity.
            return closestPoint != null ? closestPoint : transform;
        }

        protected void FireWeaponInternal(SpawnedObject target, Weapon weaponToFire, WeaponTarget targetSystem)
        {
            var launchPoint = GetNearestLaunchPoint(target.transform.position);
            var source = SpawnedObject;
            var prefab = weaponToFire.style.prefab;
            var copy = UnityEngine.Object.Instantiate(prefab, launchPoint.position, launchPoint.rotation);
            NetworkServer.Spawn(copy.gameObject);

            switch (weaponToFire.style.type)
            {
                case WeaponType.Projectile:
                    var projectile = copy.GetComponent<ProjectileController>();
                    projectile.Launch(launchPoint, target, source, weaponToFire, targetSystem);
                    break;
                case WeaponType.Beam:
                    var beam = copy.GetComponent<BeamWeaponController>();
                    // The beam's width is driven by the shooter's own character size.
                    var size = SpawnedObject.CharacterState.Size;
                    beam.Launch(launchPoint, target, source, weaponToFire, size, targetSystem);
                    break;
                case WeaponType.Blaster:
                    var blaster = copy.GetComponent<BlasterController>();
                    blaster.Launch(launchPoint, target, source, weaponToFire, targetSystem, false);
                    FireBlasterAsync(prefab, launchPoint, target, source, weaponToFire, targetSystem).Forget();
                    break;
                // An unknown type only logs; the spawned copy stays, and Fire and the alert below
                // still run.
                default:
                    Debug.LogError("Unknown weapon type: " + weaponToFire.style.type);
                    break;
            }

            weaponToFire.Fire();
            Cue.CreateAndExecute("Alerts.RegisterEvent", new { type = "Combat", value = "Incoming weapons fire" }, target.Id);
        }

        private static async UniTaskVoid FireBlasterAsync(Transform prefab, Transform launchPoint, SpawnedObject target, SpawnedObject source, Weapon weaponToFire, WeaponTarget targetSystem)
        {
            // Two more bolts follow, 0.3 s apart, at 0.3 s and 0.6 s after the first. Only the
            // last (i == 1) is launched with applyImpactOnHit true, so of the three bolts only the
            // third carries that flag.
            for (var i = 0; i < 2; i++)
            {
                await UniTask.Delay(System.TimeSpan.FromSeconds(0.3f));
                // A destroyed launch point, target or source skips that bolt, but the loop still
                // waits before the next one.
                if (launchPoint == null || target == null || source == null)
                {
                    continue;
                }

                var launchPosition = launchPoint.position;
                var launchRotation = launchPoint.rotation;
                var copy = UnityEngine.Object.Instantiate(prefab, launchPosition, launchRotation);
                NetworkServer.Spawn(copy.gameObject);
                var blaster = copy.GetComponent<BlasterController>();
                var applyImpactOnHit = i == 1;
                blaster.Launch(launchPoint, target, source, weaponToFire, targetSystem, applyImpactOnHit);
            }
        }
    }
}
