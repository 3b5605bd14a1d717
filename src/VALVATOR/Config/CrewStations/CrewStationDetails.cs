using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// What a client knows of one crew station: the values CrewStationState syncs (connection, login, health,
    /// overlay, static details, modules) and the station-selection image received from the server.
    /// </summary>
    [Serializable]
    public class CrewStationDetails
    {
        public string name;
        public bool connected;
        public bool loggedIn;
        /// <summary>
        /// -1 stands for no connection id until one is assigned.
        /// </summary>
        public int connectionId = -1;
        public float health;
        public string overlay;
        public bool noStationControls;
        public string headerImagePath;
        public string loginImagePath;
        public string stationSelectionImagePath;
        /// <summary>
        /// The path and the sprite are held apart: the sprite comes from the image received from
        /// the server.
        /// </summary>
        public Sprite stationSelectionSprite;
        public List<CrewStationModuleConfig> modules = new();
    }
}
