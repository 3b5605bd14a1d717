using System;
using UnityEngine;

namespace VALVATOR.Weapons
{
    /// <summary>
    /// One armed weapon: its config and style, and the time left before it can fire again.
    /// </summary>
    [Serializable]
    public class Weapon
    {
        public WeaponConfig config;
        public WeaponStyle style;

        private float _cooldownRemaining;

        /// <summary>
        /// A new weapon is ready at once. The cooldown only starts with Fire.
        /// </summary>
        public bool ReadyToFire => _cooldownRemaining <= 0f;

        public Weapon(WeaponConfig config, WeaponStyle style)
        {
            this.config = config;
            this.style = style;
        }

        public void Fire()
        {
            // With no style there is no cooldown.
            _cooldownRemaining = style != null ? style.cooldown : 0f;
        }

        public void ReduceCooldown(float seconds)
        {
            // Clamped at zero: 0.3 left minus 0.5 gives 0, not -0.2.
            _cooldownRemaining = Mathf.Max(0f, _cooldownRemaining - seconds);
        }
    }
}
