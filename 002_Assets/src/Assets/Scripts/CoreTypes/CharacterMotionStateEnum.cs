namespace VALVATOR.CoreTypes
{
	public enum CharacterMotionStateEnum
	{
		HoldPosition,
		Meander,
		Follow,
		AttackMotion,
		GoToPoint,
		Ram,
		Patrol,
		WarpOut
	}
}
