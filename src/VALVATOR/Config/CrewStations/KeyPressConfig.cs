using System;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A key that a control-center task may ask the crew to press: its name and the key (e.g. "F1", "Space").
    /// </summary>
    [Serializable]
    public class KeyPressConfig
    {
        /// <summary>
        /// Both fields start empty; nothing here checks the key string.
        /// </summary>
        public string name = "";
        public string key = "";
    }
}
