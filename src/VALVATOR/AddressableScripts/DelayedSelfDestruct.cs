/*
 * Destroys its own game object a serialized number of seconds after Start; the default is ten.
 */
using UnityEngine;

namespace VALVATOR.AddressableScripts
{
	public class DelayedSelfDestruct : MonoBehaviour
	{
		[SerializeField]
		private float delay = 10f;

		private void Start()
		{
			Destroy(this.gameObject, delay);
		}
	}
}
