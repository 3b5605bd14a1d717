/*
 * Weapons-station sensor screen that gives blips access to its sensors' assigned ship id,
 * position, range and range check. Each accessor has a fallback for when no sensors reference is
 * set. After the base LateUpdate, it eases the content container back toward the origin each
 * frame.
 */
using UnityEngine;
using EditorAttributes;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Shared;
using VALVATOR.UI.Shared;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class WeaponsSensorScreenUi : SensorScreenUiBase
    {
        [Header("Child Class References")]
        [SerializeField]
        private VALVATOR.Ship.CrewStations.Shared.WeaponsTractorBeamSensorsBase sensors;

        /// <summary>
        /// Falls back to -1 for the ship id and 3000 for the range when sensors is unset. The range
        /// fallback matches the upper bound blips use for smoothing.
        /// </summary>
        public int AssignedShipId => sensors?.AssignedShip.Id ?? -1;

        public Vector3 GetReferencePosition() => sensors?.AssignedShipSpawnedObject?.transform.position ?? Vector3.zero;
        public float GetMaxRange() => sensors?.MaxRange ?? 3000f;
        public RectTransform GetBlipContainer() => blipContainer;
        public bool IsWithinRange(SpawnedObject other) => sensors?.IsWithinRange(other) ?? false;

        protected override void LateUpdate()
        {
            base.LateUpdate();
            CenterOnAssignedShip();
        }

        private void CenterOnAssignedShip()
        {
            if (sensors?.AssignedShipSpawnedObject == null) return;

            // Each frame covers deltaTime × 5 of the remaining offset, so the ease depends on
            // frame rate. At 60 fps this is about 8% per frame. Because Lerp clamps, a frame of
            // 0.2 s or longer snaps straight to zero.
            contentContainer.anchoredPosition = Vector2.Lerp(contentContainer.anchoredPosition, Vector2.zero, Time.deltaTime * 5f);
        }
    }
}
