using System;
using UnityEngine;

namespace VALVATOR.Config
{
    /// <summary>
    /// Automatic wear and tear: every few seconds (a random interval between min and max) a random ship system
    /// loses a random amount of health between minDamage and maxDamage.
    /// </summary>
    [Serializable]
    public class WearAndTearConfig
    {
        public float minDamage = 1f;
        public float maxDamage = 5f;
        public float minIntervalSeconds = 60f;
        public float maxIntervalSeconds = 180f;

        /// <summary>
        /// The min fields are clamped first because they set the lower bounds of the max fields.
        /// </summary>
        public void Validate()
        {
            minDamage = Mathf.Clamp(minDamage, 0f, SystemsConfig.MaxSystemValue);
            // Example: min 10 and max 3 make max 10; max 120 becomes 100.
            maxDamage = Mathf.Clamp(maxDamage, minDamage, SystemsConfig.MaxSystemValue);
            // Intervals are at least 1; e.g. min 0 and max 0.5 both become 1.
            minIntervalSeconds = Mathf.Max(minIntervalSeconds, 1f);
            maxIntervalSeconds = Mathf.Max(maxIntervalSeconds, minIntervalSeconds);
        }
    }
}
