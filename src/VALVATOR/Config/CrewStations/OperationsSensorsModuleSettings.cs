/*
 * Serializable sensor module settings: identify and deep-scan durations and a switch for
 * highlighting on the viewscreen.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class OperationsSensorsModuleSettings
    {
        public float identifyDurationSeconds = 5f;
        public float deepScanDurationSeconds = 10f;
        public bool allowHighlightTargetOnViewscreen = true;

        /// <summary>
        /// Clamps negative durations to zero, so -3 becomes 0; zero and positive values are
        /// unchanged.
        /// </summary>
        public void Validate()
        {
            identifyDurationSeconds = Mathf.Max(identifyDurationSeconds, 0f);
            deepScanDurationSeconds = Mathf.Max(deepScanDurationSeconds, 0f);
        }
    }
}
