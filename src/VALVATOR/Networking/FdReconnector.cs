/*
 * Gives ReconnectorBase the Flight Director scene and its reconnection scene.
 */
namespace VALVATOR.Networking
{
	public class FdReconnector : ReconnectorBase
	{
		protected override string SceneName => "FlightDirector";
		protected override string ReconnectionSceneName => "FlightDirectorReconnection";
	}
}
