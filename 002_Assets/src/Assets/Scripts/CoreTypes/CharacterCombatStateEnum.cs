namespace VALVATOR.CoreTypes
{
	public enum CharacterCombatStateEnum
	{
		HoldFire,
		Auto,
		Attack,
		Engage,
		Attacking,
		Wander,
		NotInCombat,
		None,
		Idle,
		Combat,
		Aggro
	}
}
