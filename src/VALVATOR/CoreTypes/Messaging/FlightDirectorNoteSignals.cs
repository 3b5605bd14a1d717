/*
 * Defines two empty signal types, one passing a string to listeners and one passing nothing.
 */
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging
{
    public class FlightDirectorNoteSignal: ASignal<string>
    {
      
    }
    
    public class ClearFlightDirectorNotesSignal: ASignal
    {
      
    }
}
