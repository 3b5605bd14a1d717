/*
 * Adds a timeout to meandering: when moving is allowed but no target has been picked for
 * abandonTargetAfterSeconds, Update calls the virtual BeginMeander, which re-centres on the
 * current position.
 */
using VALVATOR.CoreTypes;
using VALVATOR.Setup;
using EditorAttributes;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.NPCs.Steering
{
	public class MeanderBase : MotionControlBase
	{
		#region EDITOR EXPOSED FIELDS
		[SerializeField] private float abandonTargetAfterSeconds = 120f;
		#endregion
		
		#region MEMBER FIELDS
		protected Vector3 Center = Vector3.zero;
		/// <summary>
		/// Starts far in the past, so the timeout fires on the first movable frame if no target has
		/// been picked yet.
		/// </summary>
		private float _lastFindTargetTime = -1000;
		#endregion

		#region SETUP
		internal virtual void BeginMeander()
		{
			gameObject.SetActive(true);
			Center = transform.position;
			Active = true;
		}

		protected virtual void FindNewTarget()
		{
			_lastFindTargetTime = Time.time;
		}
		#endregion
		
		#region UNITY LIFECYCLE
		private void Update()
		{
			if (CanMove() && Time.time > _lastFindTargetTime + abandonTargetAfterSeconds)
			{
				BeginMeander();
			}
		}
		#endregion
	}
}
