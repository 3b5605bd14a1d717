namespace VALVATOR.CoreTypes
{
	public enum HyperjumpPreparationState
	{
		NotReady,
		AwaitingAnotherSpecialProcedure,
		Preparing,
		Ready,
		Unprepared,
		Prepared,
		ProcedureActive,
		LimitedPreparationComplete,
		ReadyToJump,
		NotPrepared,
		WaitingForLimitedPreparationCrew,
		WaitingForControlCenter,
		LimitedPreparationOccurring
	}
}
