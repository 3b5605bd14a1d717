/*
 * Plays a sound effect on every client when the server calls the RPC with an id; whoever answers
 * the request signal supplies the clip and pitch choice.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror;
using UnityEngine;

namespace VALVATOR.Networking
{
	public class NetworkedSoundEffectPlayer : NetworkBehaviour
	{
        [SerializeField] private AudioSource audioSource;

		[SerializeField] private float pitchVariance = 0.1f;

		[ClientRpc]
		public void PlaySoundEffectByIdRpc(string id)
		{
			Signals.Get<RequestSoundEffectAudioClipSignal>().Dispatch(id, OnAudioClipReceived);
		}

		private void OnAudioClipReceived(AudioClip clip, bool varyPitch)
		{
			if(clip == null)
			{
				return;
			}

			// Varied pitch falls within 1 ± pitchVariance, 0.9 to 1.1 by default.
			audioSource.pitch = varyPitch ? Random.Range(1.0f - pitchVariance, 1.0f + pitchVariance) : 1.0f;
			audioSource.PlayOneShot(clip);
		}
    }
}
