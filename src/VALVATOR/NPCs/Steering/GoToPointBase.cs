/*
 * Base for point-travel controllers: GoToPoint activates the GameObject and marks it active, and
 * subclasses use the NpcMotion reference to report arrival.
 */
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Setup;
using EditorAttributes;
using UnitySteer.Behaviors;
using UnityEngine;

namespace VALVATOR.NPCs.Steering
{
	public class GoToPointBase : MotionControlBase
	{
		#region EDITOR EXPOSED FIELDS
		[SerializeField] protected NpcMotion npcMotion;
		#endregion

		#region SETUP
		internal virtual void GoToPoint(Vector3 newPoint)
		{
			gameObject.SetActive(true);
			Active = true;
		}
		#endregion
	}
}
