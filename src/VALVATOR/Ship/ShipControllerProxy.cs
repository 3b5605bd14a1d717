using VALVATOR.CoreTypes;
using VALVATOR.Ship.Mission;
using VALVATOR.Config;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.Ship
{
    /// <summary>
    /// This is a helper class for the ShipController.  It exists so that objects that have
    /// a network identity that is spawned at scene start can response back to the parent
    /// ship controller.
    /// </summary>
    public class ShipControllerProxy : MonoBehaviour
    {
        [SerializeField] private MissionState missionState;
        
        [Space(10), ReadOnly, SerializeField] private ShipConfig shipConfig;

        /// <summary>
        /// Called by ShipController after the helper is spawned; the mission state is initialized
        /// only from the config passed here.
        /// </summary>
        public void Initialize(ShipConfig newShipConfig)
        {
            shipConfig = newShipConfig;
            
            missionState.Initialize(shipConfig.mission);
        }
    }
}
