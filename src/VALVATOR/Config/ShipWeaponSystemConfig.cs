/*
 * Serializable settings for the player ship's weapons: one overall range limit plus the list of
 * its launchers.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class ShipWeaponSystemConfig
    {
        public float maxWeaponsRange = 1500f;
        public List<WeaponLauncherConfig> launchers = new();
    }
}
