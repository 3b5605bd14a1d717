using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class HyperdriveConfig
    {
        public string hyperdriveLabel = "Hyperdrive";
        public string hyperjumpLabel = "Hyperjump";
        public string defaultStarMap = "BlankStarMap";
        public string defaultLocation = "";
        public string defaultHyperspaceVideoId = "Hyperspace";
        public float defaultHyperjumpDuration = 10f;
        // How much charge there needs to be before it can fire
        public float chargeThreshold = 0.90f;
        // 1 means normal charge time, 2 means charge twice as fast, 0.5 means charge half as fast
        public float chargeSpeed = 1f;
        // Same idea as charge speed
        public float dischargeSpeed = 1f;
        public float initialCharge = 0f;
        public int preparationTasksPerCrew = 2;
        public int preparedDurationSeconds = 60;

        /// <summary>
        /// Clamps loaded values into usable ranges, so bad data cannot produce out-of-range charge
        /// settings.
        /// </summary>
        public void Validate()
        {
            defaultHyperjumpDuration = Mathf.Max(defaultHyperjumpDuration, 0f);
            // Charge and threshold are fractions of full, from 0 to 1. For example, 1.5 becomes 1
            // and -0.2 becomes 0.
            initialCharge = Mathf.Clamp01(initialCharge);
            chargeThreshold = Mathf.Clamp01(chargeThreshold);
            // The lower bound of 0.1 stops a speed of 0 from freezing charge or discharge.
            chargeSpeed = Mathf.Clamp(chargeSpeed, 0.1f, 100f);
            dischargeSpeed = Mathf.Clamp(dischargeSpeed, 0.1f, 100f);
            // For example, 7 becomes 5 and 0 becomes 1.
            preparationTasksPerCrew = Mathf.Clamp(preparationTasksPerCrew, 1, 5);
            preparedDurationSeconds = Mathf.Max(preparedDurationSeconds, 1);
        }
    }
}
