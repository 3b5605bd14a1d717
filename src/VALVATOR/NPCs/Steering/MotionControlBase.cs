/*
 * Shared movement gate for NPC steering controllers: movement is allowed only while the controller
 * is active, its engines are online, it is neither towed nor rooted, and game time is running.
 * Each setter and each change in time running calls the UpdateSteeringForCurrentState hook, so
 * subclasses can switch their steering components to match.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using EditorAttributes;
using UnitySteer.Behaviors;
using UnityEngine;
using VALVATOR.NPCs.Spawning;

namespace VALVATOR.NPCs.Steering
{
	public class MotionControlBase : MonoBehaviour
	{
		#region MEMBER FIELDS
		protected bool EnginesOnline = true;
		protected bool Active = false;
		protected bool BeingTowed = false;
		protected bool Rooted = false;
		#endregion
		
		#region UNITY LIFECYCLE
		private void Awake()
		{
			Signals.Get<TimeRunningChangedSignal>().AddListener(OnTimeRunningChanged);
		}

		/// <summary>
		/// The listener is removed in OnDestroy rather than OnDisable, so time changes still reach
		/// a controller whose GameObject Stop has switched off.
		/// </summary>
		private void OnDestroy()
		{
			Signals.Get<TimeRunningChangedSignal>().RemoveListener(OnTimeRunningChanged);
		}
		#endregion

		#region CALLBACKS
		private void OnTimeRunningChanged(bool newValue)
		{
			UpdateSteeringForCurrentState();
		}
		#endregion

		#region SETUP
		internal virtual void Stop()
		{
			gameObject.SetActive(false);
			Active = false;
			UpdateSteeringForCurrentState();
		}

		internal void SetBeingTowed(bool newBeingTowed)
		{ 
			BeingTowed = newBeingTowed;
			UpdateSteeringForCurrentState();
		}

		internal void SetRooted(bool newRooted)
		{
			Rooted = newRooted;
			UpdateSteeringForCurrentState();
		}
		
		internal void SetEnginesOnline(bool newEnginesOnline)
		{
			EnginesOnline = newEnginesOnline;
			UpdateSteeringForCurrentState();
		}
		
		protected virtual void UpdateSteeringForCurrentState()
		{
		}

		protected bool CanMove()
		{
			return Active && EnginesOnline && !BeingTowed && !Rooted && TimeState.TimeRunning;
		}
		#endregion
	}
}
