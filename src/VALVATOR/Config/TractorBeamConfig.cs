/*
 * Serializable tractor beam settings: its reach, the wind-up before firing, the cooldown after
 * firing, and how long one charge lasts.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class TractorBeamConfig
    {
        public float maxRange = 500f;
        public float firingWindUpTime = 2f;
        public float firingCooldown = 5f;
        public float durationPerCharge = 30f;
    }
}
