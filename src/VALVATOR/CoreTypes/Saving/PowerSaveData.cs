/*
 * Saved power level of each ship system, keyed by a string.
 */
using System;
using AYellowpaper.SerializedCollections;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class PowerSaveData {
        public SerializedDictionary<string, float> systemPower = new();
    }
}
