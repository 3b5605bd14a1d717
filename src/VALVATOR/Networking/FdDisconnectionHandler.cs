/*
 * Supplies the Flight Director scene and its reconnection scene to DisconnectionHandlerBase.
 */
namespace VALVATOR.Networking
{
	public class FdDisconnectionHandler : DisconnectionHandlerBase
	{
		protected override string SceneName => "FlightDirector";
		protected override string ReconnectionSceneName => "FlightDirectorReconnection";
	}
}
