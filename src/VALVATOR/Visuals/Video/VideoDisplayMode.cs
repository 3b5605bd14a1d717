/*
 * Lists video display modes, numbered from zero in declared order.
 */
namespace VALVATOR.Visuals.Video
{
    public enum VideoDisplayMode
    {
        Fullscreen,
        WorldSpace,
        ChromaKey,
        Tbd
    }
}
