/*
 * Saved hyperdrive state: its charge, whether a jump is prepared, the jump destination, the star
 * map, and the current and previous locations.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class HyperdriveSaveData {
        public float charge;
        public bool prepared;
        public string jumpingTo;
        public string starMapId;
        public string currentLocation;
        public string previousLocation;
    }
}
