/*
 * Serializable NPC combat block whose fields are nullable or references, so Merge can tell unset
 * values from set ones. AssignDefaults fills the gaps with no attacking, the "Auto" state, a range
 * of 1500 and an empty weapon list.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class NpcCombatConfig
    {
        public const bool DefaultCanAttack = false;
        public const float DefaultWeaponsRange = 1500f;

        public bool? CanAttack;
        public string initialState;
        public List<string> weapons;
        public float? WeaponsRange;

        public void AssignDefaults()
        {
            if (!CanAttack.HasValue) CanAttack = DefaultCanAttack;
            if (initialState == null) initialState = "Auto";
            if (!WeaponsRange.HasValue) WeaponsRange = DefaultWeaponsRange;
            if (weapons == null) weapons = new List<string>();
        }

        /// <summary>
        /// initialState uses ??, so an empty string from the child overrides the template, unlike
        /// in NpcMotionConfig. The weapons list is taken whole from one side and shared by
        /// reference. If one input is null, the other object itself is returned.
        /// </summary>
        public static NpcCombatConfig Merge(NpcCombatConfig template, NpcCombatConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            NpcCombatConfig merged = new NpcCombatConfig();
            merged.CanAttack = child.CanAttack ?? template.CanAttack;
            merged.initialState = child.initialState ?? template.initialState;
            merged.weapons = child.weapons ?? template.weapons;
            merged.WeaponsRange = child.WeaponsRange ?? template.WeaponsRange;
            return merged;
        }
    }
}
