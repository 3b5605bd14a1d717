namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// Four stages, NotReady 0 to Ready 3; every other name aliases one, ReadyToJump going through
	/// Prepared.
	/// </summary>
	public enum HyperjumpPreparationState
	{
		NotReady,
		AwaitingAnotherSpecialProcedure,
		Preparing,
		Ready,
		Unprepared = NotReady,
		Prepared = Ready,
		ProcedureActive = Preparing,
		ReadyToJump = Prepared,
		NotPrepared = Unprepared,
		WaitingForControlCenter = AwaitingAnotherSpecialProcedure
	}
}
