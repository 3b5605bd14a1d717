/*
 * Declares a signal whose dispatch passes a single int to its listeners.
 */
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging {
    public class RefreshHookSignal : ASignal<int> { }
}
