/*
 * Gives ReconnectorBase the same two viewscreen scene names.
 */
namespace VALVATOR.Networking
{
    public class ViewscreenReconnector : ReconnectorBase
    {
        protected override string SceneName => "Viewscreen";
        protected override string ReconnectionSceneName => "ViewscreenReconnection";
    }
}
