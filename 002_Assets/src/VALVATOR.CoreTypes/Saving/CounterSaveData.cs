using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class CounterSaveData {
    }
}
