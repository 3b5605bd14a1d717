/*
 * HoldFire is 0 and the default; None and Wander alias Auto, which is 1, not 0.
 */
namespace VALVATOR.CoreTypes
{
	public enum CharacterCombatStateEnum
	{
		HoldFire,
		Auto,
		Attack,
		Engage = Auto,
		Attacking = Attack,
		Wander = Auto,
		NotInCombat = Auto,
		None = Auto,
		Idle = HoldFire,
		Combat = Attack,
		Aggro = Attack
	}
}
