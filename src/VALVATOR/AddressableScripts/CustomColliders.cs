/*
 * Groups colliders and triggers under one object so callers can reparent them together and switch
 * the trigger flag on all of them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.AddressableScripts
{
	public class CustomColliders : MonoBehaviour
	{
		public List<Collider> colliders;
		public List<Collider> triggers;

		public bool HasCustomColliders => colliders.Count > 0 || triggers.Count > 0;

		public void SetParent(Transform parent)
		{
			transform.SetParent(parent);
		}

		/// <summary>
		/// Only entries in the colliders list change; the triggers list is left as it is.
		/// </summary>
		public void SetTrigger(bool isTrigger)
		{
			foreach (var col in colliders)
			{
				col.isTrigger = isTrigger;
			}
		}
	}
}
