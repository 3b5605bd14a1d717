using System;
using Template.Scripts.Utilities;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// One module (tab) of a crew station. Its settings differ per module type, so they are kept as the JSON
    /// written in the ship config and read into the module's settings class on request.
    /// CrewStationModuleConfigJsonConverter reads and writes the settings as a JSON object.
    /// </summary>
    [Serializable]
    public class CrewStationModuleConfig
    {
        public string id = "";
        public string label = "";
        public string customIconPath = "";
        public string settingsJson = "";

        public bool HasSettings()
        {
            // Whitespace-only JSON counts as no settings, like the empty string the converter
            // stores.
            return !string.IsNullOrWhiteSpace(settingsJson);
        }

        /// <summary>
        /// Returns null both when nothing is stored and when the JSON cannot be read as T, so
        /// callers cannot tell these apart.
        /// </summary>
        public T GetSettings<T>() where T : class
        {
            if (!HasSettings())
            {
                return null;
            }

            return JsonHelper.TryDeserializeObject(settingsJson, out T settings) ? settings : null;
        }
    }
}
