/*
 * Drives patrol movement with a SteerForPoint behavior. Each accepted arrival advances to the next
 * waypoint and retargets the behavior, and the behavior is enabled only while CanMove allows it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
	public class Patrol3D : PatrolBase
	{
		[Header("Debugging"), SerializeField] private bool drawGizmos;

		[Header("Component References"), SerializeField] private SteerForPoint steerForPoint;
		/// <summary>
		/// Starting far in the past means the first arrival always passes the threshold check.
		/// </summary>
		private float _lastArrivalTime = -1000f;
		private const float ArrivalTimeThreshold = 1f;

		private void OnEnable()
		{
			steerForPoint.OnArrival += OnArrival;
		}

		private void OnDisable()
		{
			steerForPoint.OnArrival -= OnArrival;
		}

		protected override void UpdateSteeringForCurrentState()
		{
			steerForPoint.enabled = CanMove();
		}

		/// <summary>
		/// Ignores arrivals within one second of the last accepted one, so repeated arrival events
		/// cannot skip waypoints. An arrival at t=10 advances the patrol, one at 10.4 is ignored,
		/// and one at 11.2 advances again.
		/// </summary>
		private void OnArrival(UnitySteer.Behaviors.Steering steering)
		{
			if (Time.time - _lastArrivalTime < ArrivalTimeThreshold)
			{
				return;
			}

			_lastArrivalTime = Time.time;
			SetNextWaypoint();
		}

		protected override void SetNextWaypoint()
		{
			// The base call must run first so that TargetPoint already holds the new waypoint when
			// it is copied.
			base.SetNextWaypoint();
			steerForPoint.TargetPoint = TargetPoint;
			UpdateSteeringForCurrentState();
		}

		internal override void BeginPatrol(List<Vector3> waypoints)
		{
			// The base call reaches the override of SetNextWaypoint, so the steering target is
			// already set when steering is re-enabled.
			base.BeginPatrol(waypoints);
			UpdateSteeringForCurrentState();
		}

		private void OnDrawGizmosSelected()
		{
			if (!drawGizmos)
			{
				return;
			}

			Gizmos.color = Color.red;
			// Marks the current waypoint with a red sphere of radius 5 while the object is
			// selected.
			Gizmos.DrawSphere(TargetPoint, 5f);
		}
	}
}
