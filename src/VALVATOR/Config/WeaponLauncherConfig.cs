using System;

namespace VALVATOR.Config
{
    /// <summary>
    /// One weapon launcher of the player ship: the weapon it is loaded with and its ammunition and firing times.
    /// </summary>
    [Serializable]
    public class WeaponLauncherConfig
    {
        /// <summary>
        /// maxAmmo defaults to 0; times keep their defaults when left out.
        /// </summary>
        public string id = "";
        public string loadedWeapon = "";
        public string ammoLabel = "";
        public int maxAmmo;
        public float firingWindUpTime = 1f;
        public float firingCooldown = 5f;
    }
}
