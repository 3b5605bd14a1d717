namespace VALVATOR.CoreTypes
{
	public enum CallStatus
	{
		None,
		OutgoingCall,
		IncomingCall,
		CallInProgress,
		Outgoing,
		Incoming,
		InProgress,
		none,
		incoming,
		inProgress,
		outgoing
	}
}
