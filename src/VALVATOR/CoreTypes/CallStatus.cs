/*
 * Four call states, None 0 through CallInProgress 3, each also reachable under shorter and
 * lowercase alias names.
 */
namespace VALVATOR.CoreTypes
{
	public enum CallStatus
	{
		None,
		OutgoingCall,
		IncomingCall,
		CallInProgress,
		Outgoing = OutgoingCall,
		Incoming = IncomingCall,
		InProgress = CallInProgress,
		none = None,
		incoming = Incoming,
		inProgress = InProgress,
		outgoing = Outgoing
	}
}
