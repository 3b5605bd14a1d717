/*
 * Implementers apply a weapon hit, given its source object, impact point, weapon and target.
 */
using UnityEngine;
using VALVATOR.Weapons;

namespace VALVATOR.NPCs.Spawning
{
    public interface IWeaponHitConsumer
    {
        void ApplyWeaponHit(SpawnedObject source, Vector3 impactPoint, Weapon details, WeaponTarget targetSystem);
    }
}
