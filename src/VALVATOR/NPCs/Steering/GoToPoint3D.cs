/*
 * Drives an NPC to a single point with SteerForPoint and reports arrival to NpcMotion. The arrival
 * handler is attached only while this component is enabled. The base GoToPoint activates the
 * GameObject first, so the handler is attached before the new target is set.
 */
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Setup;
using EditorAttributes;
using UnitySteer.Behaviors;
using UnityEngine;

namespace VALVATOR.NPCs.Steering
{
	public class GoToPoint3D : GoToPointBase
	{
		#region EDITOR EXPOSED FIELDS
		[Header("Component References")]
		[SerializeField] private SteerForPoint steerForPoint;
		#endregion

		#region UNITY LIFECYCLE
		private void OnEnable()
		{
			steerForPoint.OnArrival += OnArrival;
		}

		private void OnDisable()
		{
			steerForPoint.OnArrival -= OnArrival;
		}
		#endregion

		#region SETUP
		protected override void UpdateSteeringForCurrentState()
		{
			steerForPoint.enabled = CanMove();
		}

		internal override void GoToPoint(Vector3 newPoint)
		{
			base.GoToPoint(newPoint);
			steerForPoint.TargetPoint = newPoint;
			steerForPoint.enabled = true;
		}
		#endregion
		
		#region CALLBACKS
		private void OnArrival(UnitySteer.Behaviors.Steering steering)
		{
			npcMotion.OnArrivedAtDestination();
		}
		#endregion
	}
}
