/*
 * Serializable flip-switch settings holding only a label, empty by default.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class FlipSwitchGizmoSettings
    {
        public string label = "";
    }
}
