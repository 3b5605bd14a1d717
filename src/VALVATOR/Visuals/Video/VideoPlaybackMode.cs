/*
 * Lists video playback modes, numbered zero to two in declared order.
 */
namespace VALVATOR.Visuals.Video
{
    public enum VideoPlaybackMode
    {
        OnceThenClose,
        OnceThenHold,
        Loop
    }
}
