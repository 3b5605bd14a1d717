namespace VALVATOR.CoreTypes
{
	public enum CharacterCombatStateEnum
	{
		HoldFire,
		Auto,
		Attack
	}
}
