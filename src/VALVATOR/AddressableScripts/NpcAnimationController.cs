/*
 * Drives a serialized Animator from character state. Motion states collapse into three integer
 * values that are written to the MovementState parameter. Attack requests fire the Attack trigger.
 */
using VALVATOR.CoreTypes;
using UnityEngine;

namespace VALVATOR.AddressableScripts
{
	public class NpcAnimationController : MonoBehaviour, INpcVisualStateConsumer
	{
		/// <summary>
		/// Parameter names are hashed once, so later calls skip string lookups.
		/// </summary>
		private static readonly int MovementState = Animator.StringToHash("MovementState");
		private static readonly int Attack = Animator.StringToHash("Attack");

		/// <summary>
		/// The numeric values are what gets written to the Animator, so renumbering changes what
		/// each state sends.
		/// </summary>
		private enum AnimatorMovementState
		{
			HoldPosition = 0,
			Movement = 1,
			AttackMovement = 2
		}

		[SerializeField]
		private Animator animator;

		private AnimatorMovementState _movementState;

		public void SetNpcMotionState(CharacterMotionStateEnum motionState)
		{
			// All five directional moving states map to Movement, so direction never reaches the
			// Animator. Any value not listed falls back to HoldPosition.
			var animatorState = motionState switch
			{
				CharacterMotionStateEnum.Holding => AnimatorMovementState.HoldPosition,
				CharacterMotionStateEnum.MovingForwards => AnimatorMovementState.Movement,
				CharacterMotionStateEnum.MovingLeftForwards => AnimatorMovementState.Movement,
				CharacterMotionStateEnum.MovingRightForwards => AnimatorMovementState.Movement,
				CharacterMotionStateEnum.MovingBackwards => AnimatorMovementState.Movement,
				CharacterMotionStateEnum.MovingLeftBackwards => AnimatorMovementState.Movement,
				CharacterMotionStateEnum.AttackMovement => AnimatorMovementState.AttackMovement,
				_ => AnimatorMovementState.HoldPosition
			};
			
			animator.SetInteger( MovementState, (int)animatorState );
		}

		public void SetNpcCombatState(CharacterCombatStateEnum combatState)
		{

		}

		public void TriggerNpcAttack()
		{
			animator.SetTrigger(Attack);
		}
	}
}
