/*
 * Declares an empty signal type whose listeners receive one string argument on each dispatch.
 */
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging
{
    public class SpawnCharactersRandomlyWithinRadiusCommandSignal: ASignal<string>
    {
      
    }
}
