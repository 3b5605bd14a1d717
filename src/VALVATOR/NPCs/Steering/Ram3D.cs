/*
 * Ram mode built on SteerForPursuit, with a stop distance of just the sum of both radii, so radii
 * of 10 and 15 give 25. Arrival is reported through OnArrived only while this component is
 * enabled.
 */
using UnityEngine;
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
	public class Ram3D : PursuitBase
	{
		[SerializeField] private SteerForPursuit steerForPursuit;
		
		private DetectableObject _ownDetectableObject;

		private void OnEnable()
		{
			steerForPursuit.OnArrival += OnArrived;
		}

		private void OnDisable()
		{
			steerForPursuit.OnArrival -= OnArrived;
		}

		protected override void UpdateSteeringForCurrentState()
		{
			steerForPursuit.enabled = CanMove();
		}

		internal override void FollowTarget(DetectableObject newTarget)
		{
			base.FollowTarget(newTarget);
			steerForPursuit.Quarry = newTarget;
			
			if (_ownDetectableObject == null)
			{
				_ownDetectableObject = GetComponentInParent<DetectableObject>();
			}
			
			float ownObjectRadius = SteeringHelpers.CalculateObjectRadius(_ownDetectableObject.Transform);
			float targetObjectRadius = SteeringHelpers.CalculateObjectRadius(newTarget.Transform);
			float newAcceptableDistance = ownObjectRadius + targetObjectRadius;
			steerForPursuit.AcceptableDistance = newAcceptableDistance;
			
			UpdateSteeringForCurrentState();
		}
	}
}
