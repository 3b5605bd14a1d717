/*
 * Serializable repair settings: the crew name and sprite paths, the repair rate, and the bounds of
 * the help request interval. Validate clamps the numbers so none is negative.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class RepairsConfig
    {
        public string repairCrewName = "Crew";
        public string repairCrewSprite = "";
        public string shipSprite = "Barracuda_Schematic_Top.png";
        public string walkabilityMask = "Barracuda_Walkability_Mask.png";

        public float repairAmountPerSecond = 0.25f;
        public float minHelpRequestIntervalSeconds = 8f;
        public float maxHelpRequestIntervalSeconds = 20f;

        /// <summary>
        /// Each value is clamped on its own, so a min above the max, such as 30 and 20, is left as
        /// it is.
        /// </summary>
        public void Validate()
        {
            repairAmountPerSecond = Mathf.Max(repairAmountPerSecond, 0f);
            minHelpRequestIntervalSeconds = Mathf.Max(minHelpRequestIntervalSeconds, 0f);
            maxHelpRequestIntervalSeconds = Mathf.Max(maxHelpRequestIntervalSeconds, 0f);
        }
    }
}
