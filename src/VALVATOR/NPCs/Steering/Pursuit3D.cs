/*
 * Follow mode built on SteerForPursuit, with a stop distance of the base distance plus both
 * objects' radii. With a base of 50, an own size of 20 (radius 10) and a target size of 30 (radius
 * 15), the distance is 75.
 */
using UnityEngine;
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
	public class Pursuit3D : PursuitBase
	{
		[SerializeField] private SteerForPursuit steerForPursuit;
		[SerializeField] private float baseAcceptableDistance = 50f;
		
		private DetectableObject _ownDetectableObject;

		protected override void UpdateSteeringForCurrentState()
		{
			steerForPursuit.enabled = CanMove();
		}

		internal override void FollowTarget(DetectableObject newTarget)
		{
			base.FollowTarget(newTarget);
			steerForPursuit.Quarry = newTarget;
			
			// Looks up this NPC's DetectableObject in the parents once and caches it.
			if (_ownDetectableObject == null)
			{
				_ownDetectableObject = GetComponentInParent<DetectableObject>();
			}
			
			float ownObjectRadius = SteeringHelpers.CalculateObjectRadius(_ownDetectableObject.Transform);
			float targetObjectRadius = SteeringHelpers.CalculateObjectRadius(newTarget.Transform);
			float newAcceptableDistance = baseAcceptableDistance + ownObjectRadius + targetObjectRadius;
			steerForPursuit.AcceptableDistance = newAcceptableDistance;
			
			UpdateSteeringForCurrentState();
		}
	}
}
