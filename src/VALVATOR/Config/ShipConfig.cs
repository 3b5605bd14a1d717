/*
 * Serializable root of a ship's settings. Each subsystem section is a field initialized to a
 * default instance, alongside the labels and crew stations. Validate only repairs and checks the
 * systems section.
 */
using System;
using System.Collections.Generic;
using VALVATOR.Config.CrewStations;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class ShipConfig
    {
        public string name = "Unidentified Vessel";
        public string classification;
        public string description;
        public AppearanceConfig appearance = new();
        public HelmConfig helm = new();
        public SensorsConfig sensors = new();
        public ShipWeaponSystemConfig weapons = new();
        public SpaceshipMotionConfig spaceshipMotion = new();
        
        public CommunicationsConfig communications = new();
        public TractorBeamConfig tractorBeam = new();
        public DefenseConfig defense = new();
        public SystemsConfig systems = new();
        public List<string> labels = new();
        
        public List<CrewStationConfig> crewStations = new();
        
        public StatusConfig status = new();
        public PowerConfig power = new();
        public RepairsConfig repairs = new();

        public ControlCenterConfig controlCenter = new();
        public InventoryConfig inventory = new();
        public HyperdriveConfig hyperdrive = new();
        public MissionConfig mission = new();
        public ViewscreenConfig viewscreen = new();

        public void Validate()
        {
            // If anything has set systems to null, it is recreated here so the Validate call below
            // cannot hit a null reference.
            if (systems == null)
            {
                systems = new SystemsConfig();
            }

            // Other sections that have their own Validate, such as hyperdrive and repairs, are not
            // validated from this method.
            systems.Validate();
        }
    }
}
