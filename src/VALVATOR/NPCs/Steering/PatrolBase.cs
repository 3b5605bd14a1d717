/*
 * Holds a looping waypoint list and the current target point. If the NPC has spent more than the
 * configured movable time on one waypoint, it moves on to the next.
 */
using System.Collections.Generic;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.NPCs.Steering
{
	public class PatrolBase : MotionControlBase
	{
		/// <summary>
		/// The limit is measured only in time during which CanMove is true.
		/// </summary>
		[SerializeField] private float abandonTargetAfterSeconds = 240f;

		[SerializeField, ReadOnly]
		private List<Vector3> waypoints = new();

		protected Vector3 TargetPoint;

		private float _timePursuingCurrentWaypoint;
		private int _currentWaypointIndex;

		internal virtual void BeginPatrol(List<Vector3> newWaypoints)
		{
			// Swaps the y and z axes, so (1,2,3) becomes (1,3,2). The list must not be empty,
			// because a count of zero makes the modulo in SetNextWaypoint divide by zero and
			// throw.
			List<Vector3> transformedWaypoints = new();

			// Swap Y and Z of each waypoint
			foreach (Vector3 newWaypoint in newWaypoints)
			{
				Vector3 transformedWaypoint = new(newWaypoint.x, newWaypoint.z, newWaypoint.y);
				transformedWaypoints.Add(transformedWaypoint);
			}

			this.waypoints = transformedWaypoints;

			// Starting at -1 makes the first SetNextWaypoint pick index 0.
			_currentWaypointIndex = -1;
			SetNextWaypoint();
			gameObject.SetActive(true);
			Active = true;
		}

		protected virtual void SetNextWaypoint()
		{
			_timePursuingCurrentWaypoint = 0f;
			// Wraps to the start: with three waypoints, index 2 goes to 0.
			_currentWaypointIndex = (_currentWaypointIndex + 1) % waypoints.Count;
			TargetPoint = waypoints[_currentWaypointIndex];
		}

		private void Update()
		{
			// Time does not accumulate while movement is blocked.
			if (!CanMove())
			{
				return;
			}

			if (_timePursuingCurrentWaypoint > abandonTargetAfterSeconds)
			{
				SetNextWaypoint();
				return;
			}

			_timePursuingCurrentWaypoint += Time.deltaTime;
		}
	}
}
