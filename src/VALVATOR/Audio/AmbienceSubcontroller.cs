/*
 * Plays one ambience clip through the attached AudioSource and keeps its volume updated every
 * frame. Start subscribes to the sound-effects-loaded signal. When that signal arrives, the clip
 * is requested by clipId, and SetAudioClip receives it as a callback, assigns it and starts
 * playback. Update sets the volume to maxVolume, optionally scaled by a slow sine wave.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using UnityEngine;

namespace VALVATOR.Audio
{
    [RequireComponent(typeof(AudioSource))]
    public class AmbienceSubcontroller : MonoBehaviour
    {
        [SerializeField] private string clipId;
        [SerializeField, Range(0f, 1f)] private float maxVolume;
        [SerializeField] private bool fluctuateVolume;
        
        private const float FluctuationInterval = 10f;

        private float fluctuationOffset;
        private AudioSource audioSource;

        private void Awake()
        {
            audioSource = GetComponent<AudioSource>();
        }

        private void Start()
        {
            // A random phase per instance means several fluctuating sources do not rise and fall
            // in step.
            fluctuationOffset = Random.Range(0f, 100f);

            Signals.Get<SoundEffectsLoadedSignal>().AddListener(OnSoundEffectsLoaded);
        }

        private void OnDestroy()
        {
            Signals.Get<SoundEffectsLoadedSignal>().RemoveListener(OnSoundEffectsLoaded);
        }

        private void Update()
        {
            var fluctuationValueZeroToOne = 1f;
            if (fluctuateVolume)
                fluctuationValueZeroToOne = (Mathf.Sin((Time.time + fluctuationOffset) / FluctuationInterval) + 1) / 2f;

            audioSource.volume = maxVolume * fluctuationValueZeroToOne;
        }

        private void OnSoundEffectsLoaded()
        {
            Signals.Get<RequestSoundEffectAudioClipSignal>().Dispatch(clipId, SetAudioClip);
        }

        private void SetAudioClip(AudioClip clip, bool varyPitch)
        {
            // A null clip means the request found nothing for clipId. The source is left without a
            // clip, so only the warning shows.
            if (clip == null)
            {
                Debug.LogWarning($"[Ambience] No audio clip found for ID '{clipId}'.");
                return;
            }

            audioSource.clip = clip;
            audioSource.Play();
        }
    }
}
