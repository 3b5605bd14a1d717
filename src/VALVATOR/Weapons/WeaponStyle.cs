using System;
using UnityEngine;

namespace VALVATOR.Weapons
{
    /// <summary>
    /// How a weapon fires: the prefab spawned for a shot, its motion, and the time between shots.
    /// Set in the editor on <see cref="WeaponLoader"/>, by weapon id.
    /// </summary>
    [Serializable]
    public class WeaponStyle
    {
        /// <summary>
        /// One instance is shared by every Weapon made for its id, so a change at runtime reaches
        /// every holder. A cooldown of zero or less lets the weapon fire again at once.
        /// </summary>
        public WeaponType type;
        public Transform prefab;
        public float moveSpeed;
        public float turnSpeed;
        public float lifespan;

        // Seconds before the weapon can fire again.
        public float cooldown;
    }
}
