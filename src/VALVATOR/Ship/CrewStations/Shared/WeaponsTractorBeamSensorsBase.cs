/*
 * Limits target selection on the weapons and tractor beam sensor views to a line-of-sight range
 * around the assigned ship. Each LateUpdate, after the base update, a selected target outside
 * CurrentRange is deselected. Clicks on the ship itself are ignored. Subclasses subscribe
 * CurrentRangeChanged and MaxRangeChanged to their own signals, and these update the two ranges
 * only for the assigned ship.
 */
namespace VALVATOR.Ship.CrewStations.Shared
{
    using AYellowpaper.SerializedCollections;
    using VALVATOR.Config;
    using VALVATOR.CoreTypes.Messaging;
    using VALVATOR.Networking;
    using VALVATOR.NPCs.Spawning;
    using VALVATOR.Ship.Shared;
    using VALVATOR.Ship.Systems;
    using VALVATOR.Utilities;
    using deVoid.Utils;
    using PrimeTween;
    using UnityEngine;

    public class WeaponsTractorBeamSensorsBase : SensorsBase
    {
        [Header("Child Class Settings")]
        [SerializeField]
        private float maxRange = 1500.0f; // Maximum line-of-sight range of Weapons and TractorBeam in meters.
        public float MaxRange => maxRange;

        [SerializeField]
        private float currentRange = 1500f; // Current line-of-sight range of Weapons and TractorBeam in meters.
        /// <summary>
        /// The value is clamped to the range 0 to maxRange. With maxRange at 1500, a current range
        /// of 2000 reads as 1500 and -50 reads as 0.
        /// </summary>
        public float CurrentRange => Mathf.Clamp(currentRange, 0f, maxRange);

        protected override void LateUpdate()
        {
            base.LateUpdate();
            ReleaseSelectionIfOutOfRange();
        }

        protected override void OnCharacterClicked(int id, BlipType blipType)
        {
            // The ship cannot select itself as a target.
            if (id != assignedShip.Id)
                base.OnCharacterClicked(id, blipType);
        }

        private void ReleaseSelectionIfOutOfRange()
        {
            SpawnedObject? selectedTarget = GetPrimarySelectedObject();
            if (selectedTarget == null || selectedTarget.transform == null)
                return;

            if (!IsWithinRange(selectedTarget))
                SelectCharacter(null);
        }

        public bool IsWithinRange(SpawnedObject other)
        {
            // Without a ship position, no target counts as in range.
            if (AssignedShipSpawnedObject == null)
                return false;

            Vector3 shipPosition = AssignedShipSpawnedObject.transform.position;
            float distanceSquared = (other.transform.position - shipPosition).sqrMagnitude;
            float maxRangeSquared = CurrentRange * CurrentRange;
            // Squared distances avoid a square root. With a range of 1500 m the limit is
            // 2,250,000, so a target 1200 m away (1,440,000) is inside. A target exactly at the
            // limit also counts as inside.
            return distanceSquared <= maxRangeSquared;
        }

        protected void CurrentRangeChanged(int targetObjectId, float value)
        {
            // Filter - Target object is not assigned ship
            if (assignedShip.Id != targetObjectId)
                return;

            // Stored without clamping; the clamp applies when CurrentRange is read, so a later
            // MaxRangeChanged can lower the effective range.
            currentRange = value;
        }

        protected void MaxRangeChanged(int targetObjectId, float value)
        {
            // Filter - Target object is not assigned ship
            if (assignedShip.Id != targetObjectId)
                return;

            maxRange = value;
        }
    }
}
