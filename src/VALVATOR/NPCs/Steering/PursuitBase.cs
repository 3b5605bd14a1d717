/*
 * Shared pursuit logic: it stores the SpawnedObject on the target's transform, activates the
 * controller, and reports arrival with that target.
 */
using System;
using VALVATOR.NPCs.Spawning;
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
	public class PursuitBase : MotionControlBase
	{
		public event Action<SpawnedObject> OnArrivedEvent;
		private SpawnedObject _target;

		internal virtual void FollowTarget(DetectableObject newTarget)
		{
			_target = newTarget.Transform.GetComponent<SpawnedObject>();
			gameObject.SetActive(true);
			Active = true;
		}

		protected void OnArrived(UnitySteer.Behaviors.Steering steering)
		{
			// No event is raised if the target transform had no SpawnedObject.
			if (_target == null)
			{
				return;
			}

			OnArrivedEvent?.Invoke(_target);
		}
	}
}
