/*
 * Enables emission on every child particle system and plays each one when Play is called, then
 * disables emission after a five-second delay tween. Emission is also off after Awake and whenever
 * the component is disabled.
 */
using UnityEngine;
using PrimeTween;

namespace VALVATOR.UI.CrewStations.SynthesisLab
{
	public class ItemDropEffect : MonoBehaviour
	{
		private ParticleSystem[] _particleSystems;

		private Tween _tween;

		private void Awake()
		{
			_particleSystems = GetComponentsInChildren<ParticleSystem>();
			SetEmitting(value: false);
		}

		private void OnDisable()
		{
			SetEmitting(value: false);
		}

		public void Play()
		{
			// Stopping the earlier delay makes a repeated Play restart the five-second window
			// instead of being cut short.
			_tween.Stop();
			SetEmitting(value: true);
			ParticleSystem[] particleSystems = _particleSystems;
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.Play();
			}
			_tween = Tween.Delay(5f).OnComplete(delegate
			{
				SetEmitting(value: false);
			});
		}

		private void SetEmitting(bool value)
		{
			ParticleSystem[] particleSystems = _particleSystems;
			for (int i = 0; i < particleSystems.Length; i++)
			{
				ParticleSystem.EmissionModule emission = particleSystems[i].emission;
				emission.enabled = value;
			}
		}
	}
}
