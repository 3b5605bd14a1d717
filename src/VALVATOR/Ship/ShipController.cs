/*
 * Configures a networked ship when a global spawn signal names it, and answers save and load
 * requests for its persistent Guid. While enabled it listens on three global signals.
 * OnInitializeShip acts only on the server and only when the signal's ship id matches this
 * object's Id; it then stores the config and hands each subsystem component its section of that
 * config. Afterwards it network-spawns a helper object, links the helper's SpawnedObjectProxy to
 * this ship, and passes the config to the helper's ShipControllerProxy, which initializes mission
 * state.
 */
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.Ship.CrewStations;
using VALVATOR.Ship.CrewStations.Repairs;
using VALVATOR.Ship.Hyperdrive;
using VALVATOR.Ship.Sensors;
using VALVATOR.Ship.Weapons;
using deVoid.Utils;
using Mirror;
using UnityEngine;

namespace VALVATOR.Ship
{
    /// <summary>
    /// This class serves as the central hub for the ship.  It is responsible for initializing the ship's
    /// subsystems from its configuration.
    /// </summary>
    public class ShipController : NetworkBehaviour
    {
        /// <summary>
        /// Source of this ship's Id and Guid. The same instance is handed to the weapons controller
        /// and linked to the spawned helper.
        /// </summary>
        [SerializeField] private SpawnedObject spawnedObject;
        /// <summary>
        /// Instantiated and spawned on each initialization. It must carry SpawnedObjectProxy and
        /// ShipControllerProxy components, since both are fetched with GetComponent and used
        /// without a null check.
        /// </summary>
        [SerializeField] private GameObject shipHelperPrefab;

        [SerializeField] private CrewStationState crewStationState;
        [SerializeField] private SensorsState sensorsState;
        [SerializeField] private VALVATOR.Ship.Communications.CommunicationsState communicationsState;
        [SerializeField] private VALVATOR.Ship.TractorBeam.TractorBeamState tractorBeamState;
        [SerializeField] private VALVATOR.Ship.Defense.ShieldController shieldController;
        [SerializeField] private VALVATOR.Ship.Defense.StealthController stealthController;
        
        [SerializeField] private ShipWeaponsController shipWeaponsController;
        
        [SerializeField] private VALVATOR.Ship.Systems.PowerController powerController;
        [SerializeField] private VALVATOR.Ship.Systems.SystemHealthController systemHealthController;
        [SerializeField] private RepairCrewController repairCrewController;

        [SerializeField] private VALVATOR.Ship.Alerts.ControlCenterState controlCenterState;

        [SerializeField] private VALVATOR.Ship.Inventory.InventoryState inventoryState;
        [SerializeField] private HyperdriveState hyperdriveState;
        [SerializeField] private VALVATOR.Ship.Alerts.AlertsState alertsState;
        

        /// <summary>
        /// Filled at runtime by OnInitializeShip from the signal's arguments, not in the inspector.
        /// It stays unset until that method has run on the server.
        /// </summary>
        [SerializeField, ReadOnly] private ShipConfig shipConfig;
        [SerializeField, ReadOnly] private string shipConfigId;
        
        /// <summary>
        /// Assigned only on the server during OnInitializeShip, so it is null on clients and before
        /// initialization.
        /// </summary>
        private ShipControllerProxy _proxy;
        
        public SensorsState SensorsState => sensorsState;
        public VALVATOR.Ship.Communications.CommunicationsState CommunicationsState => communicationsState;
        public VALVATOR.Ship.TractorBeam.TractorBeamState TractorBeamState => tractorBeamState;
        public ShipWeaponsController ShipWeaponsController => shipWeaponsController;
        
        public string ShipConfigId => shipConfigId;
        public int Id => spawnedObject.Id;
        public CrewStationState CrewStationState => crewStationState;

        /// <summary>
        /// The signals are global, so every enabled ShipController receives every dispatch.
        /// OnDisable removes the same three listeners, so a disabled ship stops responding.
        /// </summary>
        private void OnEnable()
        {
            Signals.Get<SpawnManager.InitializeShipSignal>().AddListener(OnInitializeShip);
            Signals.Get<RequestSaveShipGuidSignal>().AddListener(OnSaveGuidRequested);
            Signals.Get<RequestLoadShipGuidSignal>().AddListener(OnLoadGuidRequested);
        }

        private void OnDisable()
        {
            Signals.Get<SpawnManager.InitializeShipSignal>().RemoveListener(OnInitializeShip);
            Signals.Get<RequestSaveShipGuidSignal>().RemoveListener(OnSaveGuidRequested);
            Signals.Get<RequestLoadShipGuidSignal>().RemoveListener(OnLoadGuidRequested);
        }
        
        private void OnInitializeShip(int shipId, string newShipConfigId, ShipConfig newShipConfig)
        {
            // Clients ignore initialization, because subsystem setup and NetworkServer.Spawn below
            // need server authority.
            if (!isServer)
            {
                return;
            }

            // Narrows the broadcast to the ship it names. For example, a signal for ship 7 is
            // ignored by every ship whose Id is not 7.
            if (Id != shipId)
            {
                return;
            }
            
            // The config is stored before the subsystem calls, because each of them reads from the
            // newly assigned shipConfig.
            shipConfigId = newShipConfigId;
            shipConfig = newShipConfig;
            
            crewStationState.Initialize(shipConfig.crewStations);
            sensorsState.Initialize(shipConfig.sensors);
            shipWeaponsController.Initialize(shipConfig.weapons, spawnedObject);
            communicationsState.Initialize(shipConfig.communications);
            tractorBeamState.Initialize(shipConfig.tractorBeam);
            
            // Several subsystems take two config sections: shields also read appearance, power
            // reads the systems section, and the control center reads the crew stations.
            shieldController.Initialize(shipConfig.defense, shipConfig.appearance);
            powerController.Initialize(shipConfig.power, shipConfig.systems);
            systemHealthController.Initialize(shipConfig.systems);
            repairCrewController.Initialize(shipConfig.repairs);
            controlCenterState.Initialize(shipConfig.controlCenter, shipConfig.crewStations);
            inventoryState.Initialize(shipConfig.inventory);
            stealthController.Initialize(shipConfig.defense);
            hyperdriveState.Initialize(shipConfig.hyperdrive);
            alertsState.Initialize(shipConfig.viewscreen);

            GameObject shipHelperInstance = Instantiate(shipHelperPrefab);
            // Names the helper in the hierarchy. For example, a config named Frigate on ship 7
            // gives "Frigate [7]'s Helper".
            shipHelperInstance.name = $"{newShipConfig.name} [{shipId}]'s Helper";
            
            // The helper is spawned on the network before it is linked back to this ship and given
            // the config.
            NetworkServer.Spawn(shipHelperInstance);
            SpawnedObjectProxy spawnedObjectProxy = shipHelperInstance.GetComponent<SpawnedObjectProxy>();
            spawnedObjectProxy.LinkToSpawnedObject(spawnedObject);
            _proxy = shipHelperInstance.GetComponent<ShipControllerProxy>();
            _proxy.Initialize(shipConfig);
        }

        /// <summary>
        /// Runs without a server check and passes this ship's current Guid to the caller.
        /// </summary>
        private void OnSaveGuidRequested(System.Action<System.Guid> callback)
        {
            callback(spawnedObject.Guid);
        }

        private void OnLoadGuidRequested(System.Guid guid)
        {
            // Only the server replaces the SpawnedObject's Guid; on clients the request is
            // ignored.
            if (!isServer)
            {
                return;
            }

            spawnedObject.ChangeGuid(guid);
        }
    }
}
