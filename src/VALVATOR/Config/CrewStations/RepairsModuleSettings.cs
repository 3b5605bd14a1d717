/*
 * Serializable repairs module settings: gizmo settings, named schematic points for crews and
 * systems, and pathfinding numbers that Validate keeps in range; the two TryGet methods find a
 * point by its id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class RepairsModuleSettings
    {
        public HexButtonGizmoSettings button = new();
        public SliderGizmoSettings sliderA = new();
        public SliderGizmoSettings sliderB = new();
        public FlipSwitchGizmoSettings flipSwitchA = new();
        public FlipSwitchGizmoSettings flipSwitchB = new();

        /// <summary>
        /// Header only labels field groups in the Unity Inspector; it does not change what is
        /// serialized.
        /// </summary>
        [Header("Layout")]
        public List<RepairsLayoutPointConfig> repairCrewPoints = new();
        public List<RepairsLayoutPointConfig> repairSystemPoints = new();

        [Header("Pathfinding")]
        public int walkabilityGridResolution = 128;
        public float walkabilityThreshold = 0.5f;
        public int walkabilityPaddingCells = 1;
        public float pathSimplificationStep = 2f;
        public float pathCornerSmoothingDistance = 0.02f;
        public int pathCornerSubdivisionCount = 3;

        public bool TryGetRepairCrewPoint(string crewId, out Vector2 point)
        {
            return TryGetPoint(repairCrewPoints, crewId, out point);
        }

        public bool TryGetRepairSystemPoint(string systemId, out Vector2 point)
        {
            return TryGetPoint(repairSystemPoints, systemId, out point);
        }

        /// <summary>
        /// Restores null members before their inner arrays, then bounds the numbers: grid
        /// resolution is at least 8 (4 becomes 8), the threshold is clamped to 0 to 1 (1.5 becomes
        /// 1), and the remaining values are floored at zero.
        /// </summary>
        public void Validate()
        {
            button ??= new HexButtonGizmoSettings();
            sliderA ??= new SliderGizmoSettings();
            sliderB ??= new SliderGizmoSettings();
            sliderA.incrementLabels ??= Array.Empty<string>();
            sliderB.incrementLabels ??= Array.Empty<string>();
            flipSwitchA ??= new FlipSwitchGizmoSettings();
            flipSwitchB ??= new FlipSwitchGizmoSettings();
            repairCrewPoints ??= new List<RepairsLayoutPointConfig>();
            repairSystemPoints ??= new List<RepairsLayoutPointConfig>();

            walkabilityGridResolution = Mathf.Max(walkabilityGridResolution, 8);
            walkabilityThreshold = Mathf.Clamp01(walkabilityThreshold);
            walkabilityPaddingCells = Mathf.Max(walkabilityPaddingCells, 0);
            pathSimplificationStep = Mathf.Max(pathSimplificationStep, 0f);
            pathCornerSmoothingDistance = Mathf.Max(pathCornerSmoothingDistance, 0f);
            pathCornerSubdivisionCount = Mathf.Max(pathCornerSubdivisionCount, 0);
        }

        /// <summary>
        /// Returns the first entry whose id matches ignoring case, so "engine" finds "Engine" and a
        /// later duplicate is never reached; null entries are skipped, and a null list, an empty id
        /// or no match gives false with point (0, 0).
        /// </summary>
        private static bool TryGetPoint(List<RepairsLayoutPointConfig> points, string id, out Vector2 point)
        {
            point = default;
            if (points == null || string.IsNullOrEmpty(id)) return false;

            foreach (var candidate in points)
            {
                if (candidate == null || !string.Equals(candidate.id, id, StringComparison.OrdinalIgnoreCase)) continue;

                point = candidate.ToVector2();
                return true;
            }

            return false;
        }
    }
}
