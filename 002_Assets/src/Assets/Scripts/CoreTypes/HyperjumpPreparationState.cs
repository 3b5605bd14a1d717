namespace VALVATOR.CoreTypes
{
	public enum HyperjumpPreparationState
	{
		NotReady,
		AwaitingAnotherSpecialProcedure,
		Preparing,
		Ready
	}
}
