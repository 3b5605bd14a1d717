/*
 * The snapshot's server section, which holds only the counter data.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class ServerSaveData {
        public CounterSaveData counters = new();
    }
}
