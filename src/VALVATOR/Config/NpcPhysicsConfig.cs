/*
 * Serializable NPC physics block covering solidity, mass, and linear and angular damping, each of
 * them nullable. Merge takes the child's value where it is set and the template's value otherwise.
 * AssignDefaults then fills the gaps with solid true, mass 1, linear damping 1 and angular damping
 * 0.05.
 */
#nullable enable
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class NpcPhysicsConfig
    {
        public const bool DefaultSolid = true;
        public const float DefaultMass = 1f;
        public const float DefaultLinearDamping = 1f;
        public const float DefaultAngularDamping = 0.05f;

        public bool? Solid;
        public float? Mass;
        public float? LinearDamping;
        public float? AngularDamping;

        public void AssignDefaults()
        {
            if (!Solid.HasValue) Solid = DefaultSolid;
            if (!Mass.HasValue) Mass = DefaultMass;
            if (!LinearDamping.HasValue) LinearDamping = DefaultLinearDamping;
            if (!AngularDamping.HasValue) AngularDamping = DefaultAngularDamping;
        }

        /// <summary>
        /// Example: a child with Mass 4 and a template with Mass 2 and LinearDamping 0.5 merge to
        /// mass 4 and damping 0.5, with the other fields null. If one argument is null, the other
        /// instance is returned unchanged.
        /// </summary>
        public static NpcPhysicsConfig Merge(NpcPhysicsConfig template, NpcPhysicsConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            NpcPhysicsConfig merged = new NpcPhysicsConfig();

            merged.Solid = child.Solid ?? template.Solid;
            merged.Mass = child.Mass ?? template.Mass;
            merged.LinearDamping = child.LinearDamping ?? template.LinearDamping;
            merged.AngularDamping = child.AngularDamping ?? template.AngularDamping;

            return merged;
        }
    }
}
