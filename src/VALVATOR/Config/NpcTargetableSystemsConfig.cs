/*
 * Serializable flags for which NPC systems (shields, engines and weapons) can be targeted. They
 * are nullable so Merge can overlay a child on a template, and AssignDefaults sets any unset flag
 * to false.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class NpcTargetableSystemsConfig
    {
        public const bool DefaultShields = false;
        public const bool DefaultEngines = false;
        public const bool DefaultWeapons = false;

        public bool? Shields;
        public bool? Engines;
        public bool? Weapons;

        public void AssignDefaults()
        {
            if (!Shields.HasValue) Shields = DefaultShields;
            if (!Engines.HasValue) Engines = DefaultEngines;
            if (!Weapons.HasValue) Weapons = DefaultWeapons;
        }

        public static NpcTargetableSystemsConfig Merge(NpcTargetableSystemsConfig template, NpcTargetableSystemsConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;
            // An explicit child false overrides a template true, because ?? only skips null: a
            // child Shields false with a template Shields true gives false.
            return new NpcTargetableSystemsConfig
            {
                Shields = child.Shields ?? template.Shields,
                Engines = child.Engines ?? template.Engines,
                Weapons = child.Weapons ?? template.Weapons
            };
        }
    }
}
