/*
 * On Start, multiplies its own local scale by a serialized factor and sets each child particle
 * system to hierarchy scaling, so the new scale reaches the children.
 */
using UnityEngine;

namespace VALVATOR.AddressableScripts
{
	public class ParticleSystemScaler : MonoBehaviour
	{

		[SerializeField]
		private float scale = 1;
		
		private void Start()
		{
			transform.localScale *= scale;

			var rootParticleSystem = GetComponent<ParticleSystem>();

			var particleSystems = GetComponentsInChildren<ParticleSystem>();
			foreach (var particleSystem in particleSystems)
			{
				// Don't change the root particle system's scaling mode.
				// ReSharper disable once MergeSequentialChecks
				if (particleSystem == rootParticleSystem)
				{
					continue;
				}
				
				var main = particleSystem.main;
				
				main.scalingMode =
					particleSystem.transform.parent ? ParticleSystemScalingMode.Hierarchy : ParticleSystemScalingMode.Local;
			}
		}

		/// <summary>
		/// This only has an effect before Start runs, since scale is read there once.
		/// </summary>
		public void ApplyScaleMultiplier(float value)
		{
			scale *= value;
		}
	}
}
