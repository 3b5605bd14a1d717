/*
 * Wanders an NPC between random points inside a sphere around the place where meandering began,
 * and picks the next point whenever SteerForPoint reports arrival.
 */
using System;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Setup;
using EditorAttributes;
using UnitySteer.Behaviors;
using UnityEngine;

namespace VALVATOR.NPCs.Steering
{
	public class Meander3D : MeanderBase
	{
		#region EDITOR EXPOSED FIELDS
		/// <summary>
		/// Radius of that sphere in world units: with the default 5,000 and a Center at (100,0,0),
		/// each target lies within 5,000 units of that point.
		/// </summary>
		[SerializeField] private int maxDistFromCenter = 5_000;
		
		[Header("Debugging")]
		[SerializeField] private bool drawGizmos;
		
		[Header("Component References")]
		[SerializeField] private SteerForPoint steerForPoint;
		#endregion

		#region MEMBER FIELDS
		private Vector3 _targetPoint;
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
		
		protected override void FindNewTarget()
		{
			// The base call stamps the pick time, which keeps MeanderBase's Update from abandoning
			// this target until abandonTargetAfterSeconds pass.
			base.FindNewTarget();
			_targetPoint = Center + (UnityEngine.Random.insideUnitSphere * maxDistFromCenter);
			steerForPoint.TargetPoint = _targetPoint;
			UpdateSteeringForCurrentState();
		}

		internal override void BeginMeander()
		{
			// The base call sets Center to the current position before FindNewTarget uses it.
			base.BeginMeander();
			FindNewTarget();
			UpdateSteeringForCurrentState();
		}
		#endregion

		#region CALLBACKS
		private void OnArrival(UnitySteer.Behaviors.Steering steering)
		{
			FindNewTarget();
		}
		#endregion

		#region MOUSE DEBUG
		private void OnDrawGizmosSelected()
		{
			if (!drawGizmos) { return; }

			Gizmos.color = Color.red;
			Gizmos.DrawSphere(_targetPoint, 5);
		}
		#endregion
	}
}
