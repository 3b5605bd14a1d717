using System;
using System.Collections.Generic;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A crew station of the ship config: its name, images, starting health and overlay, and its modules (tabs).
    /// </summary>
    [Serializable]
    public class CrewStationConfig
    {
        public string name = "";
        public bool noStationControls;
        /// <summary>
        /// Stations whose config omits a health start at 100; nothing here limits the range.
        /// </summary>
        public float defaultHealth = 100f;
        public string defaultOverlay = "";
        public string headerImagePath = "";
        public string loginImagePath = "";
        public string stationSelectionImagePath = "";
        public List<CrewStationModuleConfig> modules = new();
    }
}
