/*
 * Saved script counters as name-to-value pairs, in a dictionary type that Unity can serialize.
 */
using System;
using AYellowpaper.SerializedCollections;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class CounterSaveData {
        public SerializedDictionary<string, int> counters = new();
    }
}
