/*
 * Signal carrying an int, a string and two completion sources that a handler can complete for the
 * sender to await.
 */
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.CoreTypes.Messaging {
	public class TempAwaitedSignal : ASignal<int, string, (UniTaskCompletionSource, UniTaskCompletionSource)> {}
}
