/*
 * Gives DisconnectionHandlerBase the viewscreen's scene and reconnection scene names.
 */
namespace VALVATOR.Networking
{
    public class ViewscreenDisconnectionHandler : DisconnectionHandlerBase
    {
        protected override string SceneName => "Viewscreen";
        protected override string ReconnectionSceneName => "ViewscreenReconnection";
    }
}
