/*
 * Serializable config of the ship's individual systems and their automatic wear. Validate repairs
 * a loaded config in place: it drops unusable system entries, clamps each starting value, and
 * fills in and validates the nested wear settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class SystemsConfig
    {
        /// <summary>
        /// Upper bound for a system's power and health; WearAndTearConfig.Validate clamps damage to
        /// this value too.
        /// </summary>
        public const float MaxSystemValue = 100f;

        public List<IndividualSystemConfig> systems = new();
        public WearAndTearConfig automaticWearAndTear = new();

        public void Validate()
        {
            systems ??= new List<IndividualSystemConfig>();
            // Null entries, and entries whose id is null, empty or whitespace, are removed before
            // the clamp loop, so that loop never dereferences a null system.
            systems.RemoveAll(system => system == null || string.IsNullOrWhiteSpace(system.id));

            foreach (var system in systems)
            {
                // Example: an initialPower of 120 becomes 100, and an initialHealth of -5 becomes
                // 0.
                system.initialPower = Mathf.Clamp(system.initialPower, 0f, MaxSystemValue);
                system.initialHealth = Mathf.Clamp(system.initialHealth, 0f, MaxSystemValue);
            }

            // A missing wear block gets default values first, so its own Validate can run.
            automaticWearAndTear ??= new WearAndTearConfig();
            automaticWearAndTear.Validate();
        }
    }
}
