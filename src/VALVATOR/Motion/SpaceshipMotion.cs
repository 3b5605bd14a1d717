/*
 * Moves and rotates the ship's rigidbody each physics step from the shared helm state, on the
 * server only. Clients destroy the component in Start. Each step rotates first, then moves along
 * the pitched forward direction. Yaw goes on the rigidbody, pitch on a child transform, and a
 * visual roll on a third transform that eases toward a target set by the horizontal input. A
 * sphere cast stops the ship short of colliders. Reorient and set-position events from the base
 * class tween pitch back to level or snap position, yaw and pitch.
 */
using VALVATOR.Config;
using VALVATOR.Networking;
using EditorAttributes;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.Motion
{
	public class SpaceshipMotion : MotionControlBase
	{
		[SerializeField] private Transform horizontalTransform;
		[SerializeField] private Transform verticalTransform;
		[SerializeField] private Transform rollTransform;

		[Header("Collision Detection")]
		[SerializeField] private LayerMask collisionMask;
		[SerializeField] private SphereCollider collisionSphere;

		[Space(10)]
		[SerializeField, ReadOnly] private float currentSpeed;

		[Space(10)]
		[SerializeField, ReadOnly] private SpaceshipMotionConfig settings;

		private Rigidbody _rigidbody;
		/// <summary>
		/// Pitch is tracked here rather than read back from localEulerAngles, which Unity reports
		/// in 0..360 and would break clamping for negative angles.
		/// </summary>
		private float _pitch;
		private Vector3 _lastRot;
		private float _targetRoll;
		/// <summary>
		/// Roll from the last step, kept in the -180..180 range so it compares directly with the
		/// signed target roll.
		/// </summary>
		private float _lastRoll;
		private float _rollGap;

		private void Start()
		{
			if (ValvatorNetworkManager.IsServer == false)
			{
				Destroy(this);
				return;
			}

			var config = ShipConfigManager.Instance.GetSelectedShipConfig();

			settings = config.spaceshipMotion;
			_rigidbody = horizontalTransform.GetComponent<Rigidbody>();
		}

		private void FixedUpdate()
		{
			RotateShip();
			MoveShip();
		}

		private void MoveShip()
		{
			// Speed is rebuilt each step from the config and the modifier rather than accelerated,
			// so modifier changes take effect immediately.
			currentSpeed = settings.baseMaxSpeed * helmState.SpeedModifier;
			OnSpeedChanged(currentSpeed);

			// The vertical transform's forward includes both yaw and pitch, so the ship climbs or
			// dives along its nose.
			var fwd = verticalTransform.forward;
			var moveDist = Time.fixedDeltaTime * currentSpeed;

			// To avoid clipping into walls we use a sphere cast
			if (Physics.SphereCast(_rigidbody.position, collisionSphere.radius, fwd, out var hit, moveDist, collisionMask, QueryTriggerInteraction.Ignore))
			{
				// Stops 0.1 units short of the hit; e.g. a hit at 0.5 allows 0.4, and a hit at
				// 0.05 gives 0, not a backward move.
				var allowedMove = Mathf.Max(hit.distance - 0.1f, 0f);
				_rigidbody.MovePosition(_rigidbody.position + fwd * allowedMove);
				return;
			}

			_rigidbody.MovePosition(_rigidbody.position + fwd * moveDist);
		}

		private void RotateShip()
		{
			// Rotation keeps working for the first 4 seconds after entering hyperspace and is
			// frozen only after that.
			if (helmState.InHyperspace && Time.time > helmState.EnterHyperspaceTime + 4f)
			{
				// Don't rotate when we're in hyperspace
				return;
			}

			HorizontalRotation();
			VerticalRotation();
			Roll();
		}

		private void HorizontalRotation()
		{
			// Yaw rate is input times rotationSpeed degrees per second; e.g. input 0.5 and speed
			// 60 give 30 degrees per second, 0.6 per 0.02 s step.
			var rot = Quaternion.Euler(0f, helmState.Horizontal * Time.fixedDeltaTime * settings.rotationSpeed, 0f);
			_rigidbody.MoveRotation(_rigidbody.rotation * rot);
		}

		private void VerticalRotation()
		{
			if (Reorienting)
			{
				// We don't allow changes to the pitch during reorientation, since we need to restore the ship to level.
				return;
			}

			// Positive vertical input lowers _pitch; the clamp keeps it inside the configured
			// minPitch..maxPitch.
			_pitch -= helmState.Vertical * Time.fixedDeltaTime * settings.rotationSpeed;
			_pitch = Mathf.Clamp(_pitch, settings.minPitch, settings.maxPitch);

			var localEuler = verticalTransform.localEulerAngles;
			localEuler = new Vector3(_pitch, localEuler.y, localEuler.z);
			verticalTransform.localEulerAngles = localEuler;
		}

		private void Roll()
		{
			var localEuler = rollTransform.localEulerAngles;
			_targetRoll = helmState.Horizontal * -settings.maxRoll;
			// Gap is the fraction of full roll still to cover; e.g. maxRoll 30, target -30 and
			// last roll 0 give gap 1, so the full rollSpeed applies, and the rate shrinks toward 0
			// as roll nears the target.
			_rollGap = Mathf.Abs(_targetRoll - _lastRoll) / settings.maxRoll;
			localEuler.z = Mathf.MoveTowardsAngle(localEuler.z, _targetRoll, Time.fixedDeltaTime * Mathf.Lerp(0f, settings.rollSpeed, _rollGap));
			_lastRoll = localEuler.z;
			// Maps Unity's 0..360 angle back to signed form; e.g. a roll of 350 is stored as -10.
			if (_lastRoll > 180f)
			{
				_lastRoll -= 360f;
			}
			rollTransform.localEulerAngles = localEuler;
		}

		protected override void OnReorient()
		{
			base.OnReorient();

			// Level out the ship
			Tween.Custom(_pitch, 0f, ReorientDuration, newVal =>
			{
				_pitch = newVal; 
				var localEuler = verticalTransform.localEulerAngles;
				localEuler = new Vector3(_pitch, localEuler.y, localEuler.z);
				verticalTransform.localEulerAngles = localEuler;

			});
		}

		protected override void OnSetShipPosition(Vector3 position, float yaw, float pitch)
		{
			base.OnSetShipPosition(position, yaw, pitch);
			// Yaw replaces the current rotation outright instead of composing with it as
			// HorizontalRotation does.
			_rigidbody.MovePosition(position);
			var rot = Quaternion.Euler(0f, yaw, 0f);
			_rigidbody.MoveRotation(rot);
			_pitch = pitch;
			var localEuler = verticalTransform.localEulerAngles;
			localEuler = new Vector3(_pitch, localEuler.y, localEuler.z);
			verticalTransform.localEulerAngles = localEuler;
		}
	}
}
