/*
 * Declares a power-percent change signal carrying an int, a string and a float.
 */
using deVoid.Utils;

namespace  VALVATOR.CoreTypes.Messaging {
    public class SystemPowerPercentChangedSignal : ASignal<int, string, float> {}
} 
