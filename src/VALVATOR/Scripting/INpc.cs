/*
 * Declares a contract for looking up an integer id by label, Try-style.
 */
namespace VALVATOR.Scripting
{
    public interface INpc
    {
        bool TryGetIdIfHasLabel(string label, out int id);
    }
}
