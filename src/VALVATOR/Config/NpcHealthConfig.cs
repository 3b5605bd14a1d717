/*
 * Serializable NPC health block, which is also the base of the shields block. Merge overlays the
 * child on the template per field, and AssignDefaults fills any remaining null with a value of
 * 100, a max of 100, regen of 1 per second and regen enabled.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class NpcHealthConfig
    {
        public const float DefaultValue = 100f;
        public const float DefaultMaxValue = 100f;
        public const float DefaultRegenPerSecond = 1f;
        public const bool DefaultRegenEnabled = true;

        // Nullable so unset values can be detected during template + child merges
        public float? Value;
        public float? MaxValue;
        public float? RegenPerSecond;
        public bool? RegenEnabled;

        /// <summary>
        /// Value is not clamped to MaxValue, so a Value of 150 with a MaxValue of 100 is kept as
        /// is.
        /// </summary>
        public void AssignDefaults()
        {
            if (!Value.HasValue) Value = DefaultValue;
            if (!MaxValue.HasValue) MaxValue = DefaultMaxValue;
            if (!RegenPerSecond.HasValue) RegenPerSecond = DefaultRegenPerSecond;
            if (!RegenEnabled.HasValue) RegenEnabled = DefaultRegenEnabled;
        }

        /// <summary>
        /// If either argument is null, the other object itself is returned. Calling AssignDefaults
        /// on that result therefore changes the argument as well.
        /// </summary>
        public static NpcHealthConfig Merge(NpcHealthConfig template, NpcHealthConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            NpcHealthConfig merged = new NpcHealthConfig();

            merged.Value = child.Value ?? template.Value;
            merged.MaxValue = child.MaxValue ?? template.MaxValue;
            merged.RegenPerSecond = child.RegenPerSecond ?? template.RegenPerSecond;
            merged.RegenEnabled = child.RegenEnabled ?? template.RegenEnabled;

            return merged;
        }
    }
}
