using System.Collections;
using System.Collections.Generic;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VALVATOR.AddressableScripts
{
	/// <summary>
	/// On the root of an addressable NPC model: what CharacterModelLoader takes from the model (custom colliders,
	/// renderers left out of its bounds, weapon launch points) and the model's looks: exhaust trails and death effect.
	/// </summary>
	public class NpcAppearanceController : MonoBehaviour
	{
		/// <summary>
		/// Used twice: between initial death sounds, and between the final explosion and hiding the
		/// model. With 3 initial sounds the final blast comes at 1.5 s and the meshes vanish at 2.0
		/// s.
		/// </summary>
		private const float GapBetweenInitialDeathEffects = 0.5f;

		[SerializeField]
		private CustomColliders customColliders;

		[SerializeField]
		private List<MeshRenderer> excludeFromBounds = new();

		[SerializeField]
		private List<Transform> launchPoints = new();

		[SerializeField]
		private List<TrailRenderer> trailRenderers = new();

		[SerializeField]
		private ParticleSystem deathEffect;

		public CustomColliders CustomColliders => customColliders;
		public List<MeshRenderer> ExcludeFromBounds => excludeFromBounds;
		public List<Transform> LaunchPoints => launchPoints;

		public void OnMovedByFlightDirector()
		{
			// The model jumps to its new position: clear the trails so that they don't streak across the stage.
			foreach (var trailRenderer in trailRenderers)
			{
				trailRenderer.Clear();
			}
		}

		public void SetTrailEmit(bool emit)
		{
			foreach (var trailRenderer in trailRenderers)
			{
				trailRenderer.emitting = emit;
			}
		}

		public void SetTrailGradient(string hexColor)
		{
			// Null or empty leaves the trails' current gradient as it is.
			if (string.IsNullOrEmpty(hexColor))
			{
				return;
			}

			// Adds the leading '#' so both "ff8800" and "#ff8800" are accepted.
			if (!hexColor.StartsWith("#"))
			{
				hexColor = "#" + hexColor;
			}

			if (!ColorUtility.TryParseHtmlString(hexColor, out var color))
			{
				Debug.LogWarning($"[{nameof(NpcAppearanceController)}] Invalid exhaust colour: {hexColor}", this);
				return;
			}

			// The exhaust keeps its colour and fades out towards the end of the trail.
			var gradient = new Gradient();
			// Alpha starts at the parsed colour's alpha and reaches 0 at the trail's end.
			gradient.SetKeys(
				new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
				new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(0f, 1f) });

			foreach (var trailRenderer in trailRenderers)
			{
				trailRenderer.colorGradient = gradient;
			}
		}

		/// <summary>
		/// Runs as a coroutine on this component, so it stops if the object is disabled or
		/// destroyed. Both sound arrays must be non-null; either may be empty.
		/// </summary>
		public void PlayDeathEffect(float size, GameObject audioPlayerPrefab, string[] initialDeathSounds, string[] finalDeathSounds)
		{
			StartCoroutine(PlayDeathEffectRoutine(size, audioPlayerPrefab, initialDeathSounds, finalDeathSounds));
		}

		private IEnumerator PlayDeathEffectRoutine(float size, GameObject audioPlayerPrefab, string[] initialDeathSounds, string[] finalDeathSounds)
		{
			// Smaller blasts around the hull, one after the other...
			foreach (var sound in initialDeathSounds)
			{
				// Each blast sounds somewhere within half the size of the model's position. For
				// example, size 10 puts it up to 5 units away.
				PlaySound(audioPlayerPrefab, sound, transform.position + Random.insideUnitSphere * (size * 0.5f));
				yield return new WaitForSeconds(GapBetweenInitialDeathEffects);
			}

			// ...then the final explosion.
			foreach (var sound in finalDeathSounds)
			{
				PlaySound(audioPlayerPrefab, sound, transform.position);
			}

			if (deathEffect != null)
			{
				deathEffect.Play();
			}

			// The trails stop growing once the explosion starts.
			SetTrailEmit(false);

			yield return new WaitForSeconds(GapBetweenInitialDeathEffects);

			// The renderers are hidden rather than the object destroyed, so the death effect and
			// any pending sound callbacks keep running.
			foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>())
			{
				meshRenderer.enabled = false;
			}
		}

		/// <summary>
		/// Does nothing without a prefab or sound id. Each sound gets its own spawned player,
		/// positioned where it should be heard.
		/// </summary>
		private static void PlaySound(GameObject audioPlayerPrefab, string soundId, Vector3 position)
		{
			if (audioPlayerPrefab == null || string.IsNullOrEmpty(soundId))
			{
				return;
			}

			var audioPlayer = Instantiate(audioPlayerPrefab, position, Quaternion.identity);
			var audioSource = audioPlayer.GetComponent<AudioSource>();

			Signals.Get<RequestSoundEffectAudioClipSignal>().Dispatch(soundId, (clip, varyPitch) =>
			{
				// The clip may arrive after the player has been destroyed.
				if (audioPlayer == null)
				{
					return;
				}

				if (clip == null || audioSource == null)
				{
					// Without a clip or AudioSource there is nothing to play, so the spawned
					// player is removed.
					Destroy(audioPlayer);
					return;
				}

				audioSource.PlayOneShot(clip);
				// Destroyed after the clip's length, so the one-shot can finish first.
				Destroy(audioPlayer, clip.length);
			});
		}
	}
}
