/*
 * Serializable navigation settings: steering input (onscreen by default), a helm-axis inversion
 * flag, and guidance, boost and reorient switches, all on, with cooldowns 10, 30 and 10.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class NavigationModuleSettings
    {
        public SteeringInputType steeringInputType = SteeringInputType.Onscreen;
        public bool invertHardwareHelmVerticalAxis;
        public bool allowGuidance = true;
        public float guidanceCooldown = 10f;
        public bool allowBoost = true;
        public float boostCooldown = 30f;
        public bool allowReorient = true;
        public float reorientCooldown = 10f;
    }
}
