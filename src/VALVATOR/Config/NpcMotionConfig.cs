/*
 * Serializable NPC motion block holding a move flag, normalized speed and turn speed, an initial
 * state and an aggro range. The fields are nullable so Merge can overlay a child on a template,
 * and AssignDefaults fills in whatever is still unset.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class NpcMotionConfig
    {
        public const float DefaultAggroRange = 2000f;

        public bool? CanMove;
        public float? NormalizedSpeed;
        public float? NormalizedTurnSpeed;
        public string initialState;
        public float? AggroRange;

        public void AssignDefaults()
        {
            // Unset values become CanMove false, NormalizedSpeed 0, turn speed 0.5, state
            // "HoldPosition" and aggro range 2000.
            if (!CanMove.HasValue) CanMove = false;

            if (!NormalizedSpeed.HasValue) NormalizedSpeed = 0f;
            if (!NormalizedTurnSpeed.HasValue) NormalizedTurnSpeed = 0.5f;

            // Only null is replaced here, so an empty initialState survives, even though Merge
            // treats an empty string as unset.
            if (initialState == null) initialState = "HoldPosition";

            if (!AggroRange.HasValue) AggroRange = DefaultAggroRange;
        }

        public static NpcMotionConfig Merge(NpcMotionConfig template, NpcMotionConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            NpcMotionConfig merged = new NpcMotionConfig();

            merged.CanMove = child.CanMove ?? template.CanMove;
            merged.NormalizedSpeed = child.NormalizedSpeed ?? template.NormalizedSpeed;
            merged.NormalizedTurnSpeed = child.NormalizedTurnSpeed ?? template.NormalizedTurnSpeed;
            // A null or empty child state falls back to the template: a child "" with a template
            // "Patrol" gives "Patrol".
            merged.initialState = string.IsNullOrEmpty(child.initialState) ? template.initialState : child.initialState;
            merged.AggroRange = child.AggroRange ?? template.AggroRange;

            return merged;
        }
    }
}
