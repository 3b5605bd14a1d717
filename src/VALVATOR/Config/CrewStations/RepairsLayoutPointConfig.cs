using System;
using UnityEngine;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A point on the repairs ship schematic, in normalized coordinates (0 to 1 across the image),
    /// for a repair crew's idle spot or a ship system's location.
    /// </summary>
    [Serializable]
    public class RepairsLayoutPointConfig
    {
        /// <summary>
        /// Looked up case-insensitively by RepairsModuleSettings; x and y are not clamped here.
        /// </summary>
        public string id = "";
        public float x;
        public float y;

        public Vector2 ToVector2() => new Vector2(x, y);
    }
}
