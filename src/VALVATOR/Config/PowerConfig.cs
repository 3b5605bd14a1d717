/*
 * Serializable power and heat settings: temperature deltas at the energy and health extremes, the
 * change speed, warning and blowout thresholds and durations, and the blowout's display name.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class PowerConfig
    {
        public float tempDeltaAtMinEnergy = -2f;
        public float tempDeltaAtMaxEnergy = 0.5f;
        public float tempDeltaAtMinHealth = 2f;
        public float temperatureChangeSpeed = 1f;
        public int temperatureWarningThreshold = 90;
        public int blowOutWarningDuration = 60;
        public int blowOutRepairThreshold = 30;
        public int systemsToDamageInBlowout = 6;
        public string blowoutName = "Blowout";
    }
}
