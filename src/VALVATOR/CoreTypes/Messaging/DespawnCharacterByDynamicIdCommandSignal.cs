/*
 * Declares an empty signal type whose listeners receive one int argument on each dispatch.
 */
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging
{
    public class DespawnCharacterByDynamicIdCommandSignal: ASignal<int>
    {
      
    }
}
