/*
 * Serializable hex-button settings: a title, a label and a sprite path.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class HexButtonGizmoSettings
    {
        public string title = "";
        public string label = "";
        public string spritePath = "";
    }
}
