/*
 * Contract for components that react to motion state, combat state and attack requests.
 */
using VALVATOR.CoreTypes;

namespace VALVATOR.AddressableScripts
{
	public interface INpcVisualStateConsumer
	{
		void SetNpcMotionState(CharacterMotionStateEnum motionState);
		void SetNpcCombatState(CharacterCombatStateEnum combatState);
		void TriggerNpcAttack();
	}
}
