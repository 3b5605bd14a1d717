/*
 * Defines a deVoid signal type whose listeners receive an int and a bool.
 */
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging
{
    public class CharacterNameTagVisibilityChangedSignal : ASignal<int, bool>
    {
        public CharacterNameTagVisibilityChangedSignal() { }
    }
}
