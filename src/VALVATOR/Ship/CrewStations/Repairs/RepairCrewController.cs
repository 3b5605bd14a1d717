/*
 * Adds crew station login to the shared repair logic. Login state is read from crewStationState
 * under moduleId, and Initialize also sets up repairCrewState.
 */
namespace VALVATOR.Ship.CrewStations.Repairs
{
    using UnityEngine;
    using EditorAttributes;
    using VALVATOR.Config;

    public class RepairCrewController : RepairControllerBase
    {
        [Header("Child Class Settings")]
        [SerializeField] string moduleId = "Repairs";

        [SerializeField, ReadOnly]
        bool moduleIsLoggedIn;

        internal override void Initialize(RepairsConfig repairsConfig)
        {
            base.Initialize(repairsConfig);
            // Runs after base.Initialize has stored settings; the tick loop is already started but
            // waits 31 frames before its first tick.
            repairCrewState.Initialize(settings);
        }

        protected override bool CrewStationIsLoggedIn()
        {
            // Cached in a read-only field so the Inspector shows the value most recently polled.
            moduleIsLoggedIn = crewStationState.IsModuleLoggedIn(moduleId);
            return moduleIsLoggedIn;
        }
    }
}
