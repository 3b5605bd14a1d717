using VALVATOR.NPCs.Spawning;
using UnityEngine;

namespace VALVATOR.NPCs.Steering
{
	public static class SteeringHelpers
	{
		/// <summary>
		/// Returns half of the SpawnedObject's Size, so a Size of 40 gives 20. The result is 0 for
		/// a null transform, a missing or trigger Collider, or a missing SpawnedObject on the same
		/// transform.
		/// </summary>
		public static float CalculateObjectRadius(Transform targetTransform)
		{
			if (targetTransform == null)
			{
				return 0f;
			}

			Collider targetObjectCollider = targetTransform.GetComponent<Collider>();

			if (targetObjectCollider == null || targetObjectCollider.isTrigger)
			{
				return 0f;
			}

			SpawnedObject targetObject = targetTransform.GetComponent<SpawnedObject>();

			if (targetObject == null)
			{
				return 0f;
			}

			return targetObject.CharacterState.Size * 0.5f;
		}
	}
}
