/*
 * Base for combat motion: AttackTarget switches the GameObject on and marks it active, and
 * GetAttackTarget reports no target unless a subclass tracks one.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Setup;
using EditorAttributes;
using UnitySteer.Behaviors;
using UnityEngine;
using deVoid.Utils;
using PrimeTween;

namespace VALVATOR.NPCs.Steering
{
	public class CombatMotionBase : MotionControlBase
	{
		#region PUBLIC METHODS

		#region SETUP
		internal virtual void AttackTarget(DetectableObject newTarget)
		{
			gameObject.SetActive(true);
			Active = true;
		}

		internal virtual DetectableObject GetAttackTarget()
		{
			return null;
		}
		#endregion
		
		#endregion
	}
}
