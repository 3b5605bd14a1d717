/*
 * Holds timers keyed by string in a dictionary that Unity can serialize.
 */
using System;
using AYellowpaper.SerializedCollections;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class TimersSaveData {
        public SerializedDictionary<string, Timer> timers = new();
    }
}
