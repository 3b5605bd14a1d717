/*
 * Serializable slider settings: a title and increment labels, "0" to "4" by default.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class SliderGizmoSettings
    {
        public string title = "";
        public string[] incrementLabels = { "0", "1", "2", "3", "4" };
    }
}
