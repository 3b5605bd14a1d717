/*
 * Character data read from JSON, with nullable scalars and sub-configs that
 * InitializeDefaultsForMissingProperties fills in afterwards. The constants hold the fallback
 * values for the four nullable scalars.
 */
using System;
using System.Collections.Generic;
using VALVATOR.CoreTypes;

namespace VALVATOR.Config
{
    /// <summary>
    /// A character (NPC or ship) as read from the content pack's Characters folder.
    /// A character may name a template character whose values it inherits.
    /// </summary>
    [Serializable]
    public class CharacterConfig
    {
        public const float DefaultSize = 10f;
        public const float DefaultDetectability = 1f;
        public const bool DefaultCommSignal = false;
        public const bool DefaultCanBeTowed = true;

        public string id;
        public string template;
        public string name;
        public string classification;
        public string description;

        // Nullable so unset values can be detected during template + child merges
        public float? Size;
        public float? Detectability;
        public bool? CommSignal;
        public bool? CanBeTowed;

        public List<string> labels = new();
        public List<string> enemies = new();

        public AppearanceConfig appearance;
        public NpcBehaviorConfig behavior;
        public NpcHealthConfig health;
        public NpcShieldsConfig shields;
        public NpcTargetableSystemsConfig targetableSystems;
        public NpcMotionConfig motion;
        public NpcCombatConfig combat;
        public NpcPhysicsConfig physics;

        public SpawnCharacterCue spawnOnDeathCue;

        /// <summary>
        /// Fills only what is still null, so values from the file or a template survive. Run it
        /// after any template merge, because filled values count as set and a merge such as
        /// AppearanceConfig.Merge would then prefer them over the template's.
        /// </summary>
        public void InitializeDefaultsForMissingProperties()
        {
            if (!Size.HasValue) Size = DefaultSize;
            if (!Detectability.HasValue) Detectability = DefaultDetectability;
            if (!CommSignal.HasValue) CommSignal = DefaultCommSignal;
            if (!CanBeTowed.HasValue) CanBeTowed = DefaultCanBeTowed;

            // A null list, for example from an explicit null in the JSON, becomes empty so callers
            // can iterate without checks.
            labels ??= new List<string>();
            enemies ??= new List<string>();

            appearance ??= new AppearanceConfig();
            // Only null gets the white default; an empty colour string stays empty.
            appearance.sensorSpriteColor ??= "#FFFFFF";
            appearance.initialDeathSounds ??= new List<string>();
            appearance.finalDeathSounds ??= new List<string>();

            // Each sub-config is created if missing, and AssignDefaults then runs on it whether it
            // is new or came from the file.
            behavior ??= new NpcBehaviorConfig();
            behavior.AssignDefaults();
            health ??= new NpcHealthConfig();
            health.AssignDefaults();
            shields ??= new NpcShieldsConfig();
            shields.AssignDefaults();
            targetableSystems ??= new NpcTargetableSystemsConfig();
            targetableSystems.AssignDefaults();
            motion ??= new NpcMotionConfig();
            motion.AssignDefaults();
            combat ??= new NpcCombatConfig();
            combat.AssignDefaults();
            physics ??= new NpcPhysicsConfig();
            physics.AssignDefaults();
        }
    }
}
