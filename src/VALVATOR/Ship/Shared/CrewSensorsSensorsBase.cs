/*
 * Gives the base sensors a range that signals addressed to the assigned ship can change, and
 * clears the primary selection once that target leaves the range. Awake and OnDestroy run the base
 * version first and then add or remove the two range listeners. LateUpdate runs the base update
 * before the range check each frame.
 */
using UnityEngine;

using VALVATOR.NPCs.Spawning;

using deVoid.Utils;

using Signals = deVoid.Utils.Signals;
using VALVATOR.CoreTypes.Messaging;

namespace VALVATOR.Ship.Shared
{
    public class CrewSensorsSensorsBase : SensorsBase
    {
        [Header("Child Class Settings")]
        [SerializeField] private float maxSensorRange = 3000;
        [SerializeField] private float currentSensorRange = 3000;

        public float MaxSensorRange => maxSensorRange;
        /// <summary>
        /// Clamped on read, so a current range of 4000 with a maximum of 3000 acts as 3000.
        /// </summary>
        public float CurrentSensorRange => Mathf.Clamp(currentSensorRange, 0, maxSensorRange);

        protected override void Awake()
        {
            base.Awake();

            Signals.Get<CurrentSensorRangeChangedSignal>()
                .AddListener(CurrentSensorRangeChanged);

            Signals.Get<MaxSensorRangeChangedSignal>()
                .AddListener(MaxSensorRangeChanged);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Signals.Get<CurrentSensorRangeChangedSignal>()
                .RemoveListener(CurrentSensorRangeChanged);

            Signals.Get<MaxSensorRangeChangedSignal>()
                .RemoveListener(MaxSensorRangeChanged);
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            ReleaseSelectionIfOutOfRange();
        }

        /// <summary>
        /// Only the primary selection is tested; a missing object or transform leaves the selection
        /// as it is.
        /// </summary>
        private void ReleaseSelectionIfOutOfRange()
        {
            var primarySelectedObject = GetPrimarySelectedObject();

            if (primarySelectedObject == null || primarySelectedObject.transform == null) {
                return;
            }

            // Release selection if target leaves detection range
            if (!IsWithinSensorRange(primarySelectedObject)) {
                SelectCharacter(null);
            }
        }

        /// <summary>
        /// Same squared comparison as the comm range: range 2000 with detectability 1.2 gives an
        /// effective 2400. Returns false while the ship's own object is unset.
        /// </summary>
        public bool IsWithinSensorRange(SpawnedObject other)
        {
            if (AssignedShipSpawnedObject == null) {
                return false;
            }

            var antennaPosition = AssignedShipSpawnedObject.transform.position;
            var targetPosition = other.transform.position;
            var toTargetSqr = (targetPosition - antennaPosition).sqrMagnitude;
            var adjustedRange = CurrentSensorRange * other.CharacterState.Detectability;
            var adjustedRangeSqr = adjustedRange * adjustedRange;

            return toTargetSqr <= adjustedRangeSqr;
        }

        private void CurrentSensorRangeChanged(int targetObjectId, float value)
        {
            // Sensor range signals are filtered to this ship's id and stored unclamped.
            if (assignedShip.Id != targetObjectId) {
                return;
            }

            currentSensorRange = value;
        }

        private void MaxSensorRangeChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) {
                return;
            }

            maxSensorRange = value;
        }
    }
}
