/*
 * Supplies the crew station scene and its reconnection scene to DisconnectionHandlerBase.
 */
namespace VALVATOR.Networking
{
	public class CrewStationDisconnectionHandler : DisconnectionHandlerBase
	{
		protected override string SceneName => "CrewStationBase";
		protected override string ReconnectionSceneName => "CrewStationReconnection";
	}
}
