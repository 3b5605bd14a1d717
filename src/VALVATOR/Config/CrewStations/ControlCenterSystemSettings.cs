using System;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// The ship system that a control-center console stands for: its title, label and image.
    /// </summary>
    [Serializable]
    public class ControlCenterSystemSettings
    {
        /// <summary>
        /// Newtonsoft keeps these defaults only when the JSON omits the field; an explicit null
        /// replaces them.
        /// </summary>
        public string title = "System";
        public string label = "";
        public string imagePath = "";
    }
}
