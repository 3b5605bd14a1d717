/*
 * Saved health of each ship system, keyed by a string.
 */
using System;
using AYellowpaper.SerializedCollections;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class RepairsSaveData {
        public SerializedDictionary<string, float> systemHealth = new();
    }
}
