/*
 * Declares a contract for supplying horizontal and vertical steering values as floats.
 */
namespace VALVATOR.Motion
{
    public interface ISteeringInputSource
    {
        float GetHorizontal();
        float GetVertical();
    }
}
