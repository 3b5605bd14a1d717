/*
 * Serializable NPC behavior block made of cooldowns, a deep-scan probability and event triggers,
 * each of which lists cue card ids. The cooldowns and the probability are nullable, so a value
 * that is missing from data can be told apart from one that was set explicitly. Merge overlays a
 * child config on a template field by field, and AssignDefaults fills in whatever is still null.
 * Triggers have no defaults: a trigger stays null if neither side sets it.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class NpcBehaviorConfig
    {
        /// <summary>
        /// These are the fallback cooldowns used by AssignDefaults, and all four are 1.
        /// </summary>
        public const int DefaultEnterCooldown = 1;
        public const int DefaultStayCooldown = 1;
        public const int DefaultExitCooldown = 1;
        public const int DefaultRamArrivedCooldown = 1;

        /// <summary>
        /// This is the fallback for AttackOnDeepScanProbability. It is 0 unless data supplies a
        /// value.
        /// </summary>
        public const float DefaultAggroOnDeepScanProbability = 0f;

        public int? EnterCooldown;
        public int? StayCooldown;
        public int? ExitCooldown;
        public int? RamArrivedCooldown;

        public float? AttackOnDeepScanProbability;

        public NpcBehaviorTrigger onSpawned;
        public NpcBehaviorTrigger onDied;

        public NpcBehaviorTrigger onCollisionEnterSelf;
        public NpcBehaviorTrigger onCollisionEnterOther;
        public NpcBehaviorTrigger onCollisionStaySelf;
        public NpcBehaviorTrigger onCollisionStayOther;
        public NpcBehaviorTrigger onCollisionExitSelf;
        public NpcBehaviorTrigger onCollisionExitOther;

        public NpcBehaviorTrigger onRamArrivedSelf;
        public NpcBehaviorTrigger onRamArrivedOther;

        public NpcBehaviorTrigger onIdentifiedSelf;
        public NpcBehaviorTrigger onIdentifiedOther;
        public NpcBehaviorTrigger onDeepScannedSelf;
        public NpcBehaviorTrigger onDeepScannedOther;
        public NpcBehaviorTrigger onTractorBeamedSelf;
        public NpcBehaviorTrigger onTractorBeamedOther;

        /// <summary>
        /// Only the nullable number fields are filled here; triggers that are null stay null. A
        /// value that is present, including an explicit 0, is kept, because the test is HasValue.
        /// </summary>
        public void AssignDefaults()
        {
            if (!EnterCooldown.HasValue) EnterCooldown = DefaultEnterCooldown;
            if (!StayCooldown.HasValue) StayCooldown = DefaultStayCooldown;
            if (!ExitCooldown.HasValue) ExitCooldown = DefaultExitCooldown;
            if (!RamArrivedCooldown.HasValue) RamArrivedCooldown = DefaultRamArrivedCooldown;

            if (!AttackOnDeepScanProbability.HasValue) AttackOnDeepScanProbability = DefaultAggroOnDeepScanProbability;
        }

        /// <summary>
        /// The child wins per field and the template fills the gaps. Example: a child with
        /// EnterCooldown 5 and StayCooldown null, merged with a template of 3 and 2, gives 5 and 2.
        /// When only one argument is non-null, that same object is returned rather than a copy.
        /// Trigger objects are shared by reference with their source, so their currentTriggerCount
        /// is shared as well.
        /// </summary>
        public static NpcBehaviorConfig Merge(NpcBehaviorConfig template, NpcBehaviorConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            // The new object starts with every field null, so a field left unset on both sides
            // stays null until AssignDefaults runs.
            NpcBehaviorConfig merged = new NpcBehaviorConfig();

            merged.EnterCooldown = child.EnterCooldown ?? template.EnterCooldown;
            merged.StayCooldown = child.StayCooldown ?? template.StayCooldown;
            merged.ExitCooldown = child.ExitCooldown ?? template.ExitCooldown;
            merged.RamArrivedCooldown = child.RamArrivedCooldown ?? template.RamArrivedCooldown;

            merged.AttackOnDeepScanProbability = child.AttackOnDeepScanProbability ?? template.AttackOnDeepScanProbability;

            // Each trigger is taken whole from one side, so the child's and the template's cue
            // card lists are never combined.
            merged.onSpawned = child.onSpawned ?? template.onSpawned;
            merged.onDied = child.onDied ?? template.onDied;

            merged.onCollisionEnterSelf = child.onCollisionEnterSelf ?? template.onCollisionEnterSelf;
            merged.onCollisionEnterOther = child.onCollisionEnterOther ?? template.onCollisionEnterOther;
            merged.onCollisionStaySelf = child.onCollisionStaySelf ?? template.onCollisionStaySelf;
            merged.onCollisionStayOther = child.onCollisionStayOther ?? template.onCollisionStayOther;
            merged.onCollisionExitSelf = child.onCollisionExitSelf ?? template.onCollisionExitSelf;
            merged.onCollisionExitOther = child.onCollisionExitOther ?? template.onCollisionExitOther;

            merged.onRamArrivedSelf = child.onRamArrivedSelf ?? template.onRamArrivedSelf;
            merged.onRamArrivedOther = child.onRamArrivedOther ?? template.onRamArrivedOther;

            merged.onIdentifiedSelf = child.onIdentifiedSelf ?? template.onIdentifiedSelf;
            merged.onIdentifiedOther = child.onIdentifiedOther ?? template.onIdentifiedOther;
            merged.onDeepScannedSelf = child.onDeepScannedSelf ?? template.onDeepScannedSelf;
            merged.onDeepScannedOther = child.onDeepScannedOther ?? template.onDeepScannedOther;
            merged.onTractorBeamedSelf = child.onTractorBeamedSelf ?? template.onTractorBeamedSelf;
            merged.onTractorBeamedOther = child.onTractorBeamedOther ?? template.onTractorBeamedOther;

            return merged;
        }
    }

    /// <summary>
    /// One event hook holding a trigger count, a maximum and cue card ids. The count lives on the
    /// object itself, so every config that shares this trigger instance also shares its count.
    /// </summary>
    [Serializable]
    public class NpcBehaviorTrigger
    {
        public int currentTriggerCount; // purely for runtime tracking
        public int maxTriggers;
        public List<string> cueCardIds = new();
    }
}
