/*
 * Steers an NPC around its attack target by choosing a point ahead of the target, offsetting it at
 * random and handing it to SteerForPoint. AttackTarget stores the target and applies the steering
 * state. Update then picks a new point after each randomized interval, but only while CanMove
 * allows.
 */
using System;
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
	public class CombatMotion3D : CombatMotionBase
	{
		#region EDITOR EXPOSED FIELDS
		[Header("Parameters")]
		[SerializeField] private float minUpdateInterval = 1f;
		[SerializeField] private float maxUpdateInterval = 3f;
		[SerializeField] private float offsetFromTarget  = 400f;
		[SerializeField] private float randomPointRadius = 200f;
		
		[Header("Debugging")]
		[SerializeField] private bool drawGizmos;
		
		[Header("Component References")]
		[SerializeField] private SteerForForward steerForForward;
		[SerializeField] private SteerForPoint steerForPoint;
		#endregion
		
		#region MEMBER FIELDS
		/// <summary>
		/// Seconds until the next retarget, redrawn between minUpdateInterval and maxUpdateInterval
		/// after each one.
		/// </summary>
		private float          _updateInterval = 2f;
		private float          _lastUpdateTime;
		private DetectableObject _target;
		private Vector3        _targetPointCenter;
		private Vector3        _targetPoint;
		#endregion

		#region SETUP
		protected override void UpdateSteeringForCurrentState()
		{
			steerForForward.enabled = CanMove();
			steerForPoint.enabled = CanMove();
		}

		internal override void AttackTarget(DetectableObject newTarget)
		{
			base.AttackTarget(newTarget);
			_target = newTarget;
			PickNewUpdateInterval();
			UpdateSteeringForCurrentState();
		}

		internal override DetectableObject GetAttackTarget()
		{
			return _target;
		}
		#endregion

		#region UNITY LIFECYCLE
		private void Start()
		{
			PickNewUpdateInterval();
		}

		private void Update()
		{
			if (_target == null || !CanMove()) { return; }

			// AttackTarget does not reset _lastUpdateTime, so a target assigned long after the
			// last retarget gets its first point on the next frame.
			if (Time.time > _lastUpdateTime + _updateInterval)
			{
				_lastUpdateTime = Time.time;
				PickNewUpdateInterval();
				// Example: a target at the origin facing +Z with offsetFromTarget 400 gives a
				// center of (0,0,400), and the random offset puts the point within 200 units of
				// it.
				_targetPointCenter = _target.Position + (GetTargetForward() * offsetFromTarget);
				_targetPoint = _targetPointCenter + (UnityEngine.Random.insideUnitSphere * randomPointRadius);
				steerForPoint.TargetPoint = _targetPoint;
				steerForPoint.enabled = true;
			}
		}

		private Vector3 GetTargetForward()
		{
			return _target.transform.forward;
		}

		private void PickNewUpdateInterval()
		{
			_updateInterval = UnityEngine.Random.Range(minUpdateInterval, maxUpdateInterval);
		}

		/// <summary>
		/// Before the first retarget both points are still the zero vector, so the spheres are
		/// drawn at the world origin.
		/// </summary>
		private void OnDrawGizmos()
		{
			if (!drawGizmos) { return; }

			Gizmos.color = Color.cyan;
			Gizmos.DrawSphere(_targetPointCenter, 10);
			
			Gizmos.color = Color.yellow;
			Gizmos.DrawSphere(_targetPoint, 10);
		}
		#endregion
	}
}
