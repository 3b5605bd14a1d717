/*
 * Plays and stops sound effects for one ship in response to global signals, using a fixed pool of
 * audio sources. Each handler ignores signals whose target id differs from assignedShip.Id. To
 * play, it asks the SoundEffectLoader for the effect, which may load the clip first, checks the
 * effect's cooldown and uses the first idle source. To stop, it fades volume to zero over half a
 * second, then stops the source and clears its clip and loop flag. The sources' clip, loop and
 * isPlaying values are the only record of what is playing.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.Audio
{
    public class SoundEffectController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private SoundEffectLoader soundEffectLoader;
        /// <summary>
        /// The pool size caps how many sounds play at once; when every source is busy, a new play
        /// request is dropped with a warning.
        /// </summary>
        [SerializeField] private AudioSource[] audioSources;
        /// <summary>
        /// Half-width of the random pitch range: with 0.1, a varied effect plays at a pitch between
        /// 0.9 and 1.1.
        /// </summary>
        [SerializeField] private float pitchVariance = 0.1f;
        
        private void Awake()
        {
            // Every controller hears every signal, so each handler filters by ship id; OnDestroy
            // removes these same listeners so a destroyed controller no longer receives them.
            Signals.Get<SoundEffectPlayedSignal>().AddListener(OnSoundEffectPlayed);
            Signals.Get<SoundEffectStoppedSignal>().AddListener(OnSoundEffectStopped);
            Signals.Get<AllSoundEffectsStoppedSignal>().AddListener(StopAllSoundEffects);
            Signals.Get<AllLoopingSoundEffectsStoppedSignal>().AddListener(StopAllLoopingSoundEffects);
        }

        private void OnDestroy()
        {
            Signals.Get<SoundEffectPlayedSignal>().RemoveListener(OnSoundEffectPlayed);
            Signals.Get<SoundEffectStoppedSignal>().RemoveListener(OnSoundEffectStopped);
            Signals.Get<AllSoundEffectsStoppedSignal>().RemoveListener(StopAllSoundEffects);
            Signals.Get<AllLoopingSoundEffectsStoppedSignal>().RemoveListener(StopAllLoopingSoundEffects);
        }

        private void OnSoundEffectPlayed(int targetObjectId, string id)
        {
            // Fire-and-forget: the handler returns at once, and playback starts after any clip
            // load awaited inside PlaySoundEffect finishes.
            PlaySoundEffect(targetObjectId, id).Forget();
        }

        private void OnSoundEffectStopped(int targetObjectId, string id)
        {
            StopSoundEffect(targetObjectId, id);
        }

        private async UniTaskVoid PlaySoundEffect(int targetObjectId, string id)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            Debug.Log($"[SoundEffectController] Playing sound effect '{id}' for object ID {targetObjectId}");
            // Returns null for an empty or unknown id or a failed load; otherwise the returned
            // SoundEffect is the loader's own instance, so the lastPlayedTime written below is
            // kept for later calls.
            SoundEffect soundEffect = await soundEffectLoader.GetSoundEffectForId(id);
            if (soundEffect == null)
            {
                return;
            }

            // Example: cooldownInterval 2, lastPlayedTime 10, Time.time 11.2 gives 1.2 < 2, so the
            // play is skipped with 0.8 s remaining.
            if (Time.time - soundEffect.lastPlayedTime < soundEffect.cooldownInterval)
            {
                float remainingCooldown = soundEffect.cooldownInterval - (Time.time - soundEffect.lastPlayedTime);
                Debug.Log($"[SoundEffectController] Sound effect '{id}' is on cooldown. Time remaining: {remainingCooldown:F1} sec.");
                return;
            }
            // The timestamp is set before a free source is found, so a request dropped for lack of
            // a source still starts the cooldown.
            soundEffect.lastPlayedTime = Time.time;
            
            // A source that is fading out still reports isPlaying, so it is not reused until its
            // fade completes and it is stopped.
            var availableAudioSource = audioSources.FirstOrDefault(src => !src.isPlaying);
            if (availableAudioSource == null)
            {
                Debug.LogWarning("[SoundEffectController] No available audio source to play sound effect.");
                return;
            }
            
            availableAudioSource.clip = soundEffect.clip;
            availableAudioSource.loop = soundEffect.loop;
            // Stopping leaves a source's volume at 0 after the fade, so it must be restored here
            // or a reused source would be silent.
            availableAudioSource.volume = 1f;
            
            if (soundEffect.varyPitch)
            {
                availableAudioSource.pitch = Random.Range(1f - pitchVariance, 1f + pitchVariance);
            }
            else
            {
                // Reset, because a reused source may still hold a randomized pitch from an earlier
                // effect.
                availableAudioSource.pitch = 1f;
            }
            
            availableAudioSource.Play();
        }

        private void StopSoundEffect(int targetObjectId, string id)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            // Does not trigger a load: if the clip was never loaded, no source can be playing it.
            SoundEffect soundEffect = soundEffectLoader.GetSoundEffectForIdIfLoaded(id);
            if (soundEffect == null || soundEffect.clip == null)
            {
                return;
            }
            
            foreach (var audioSource in audioSources)
            {
                // Matches by clip reference, so every source playing this clip is faded, including
                // overlapping plays of the same effect.
                if (audioSource.isPlaying && audioSource.clip == soundEffect.clip)
                {
                    var tweenSettings = new TweenSettings
                    {
                        duration = 0.5f
                    };

                    // Clearing clip and loop in OnComplete keeps a stopped source from matching
                    // later clip or loop checks; volume stays at 0 until PlaySoundEffect resets
                    // it.
                    Tween.AudioVolume(audioSource, 0f, tweenSettings)
                        .OnComplete(() =>
                        {
                            audioSource.Stop();
                            audioSource.clip = null;
                            audioSource.loop = false;
                            Debug.Log($"[SoundEffectController] Stopped sound effect '{id}'.");
                        });
                }
            }
        }
        
        private void StopAllSoundEffects(int targetObjectId)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            foreach (var audioSource in audioSources)
            {
                if (audioSource.isPlaying)
                {
                    var tweenSettings = new TweenSettings
                    {
                        duration = 0.5f
                    };

                    Tween.AudioVolume(audioSource, 0f, tweenSettings)
                        .OnComplete(() =>
                        {
                            audioSource.Stop();
                            audioSource.clip = null;
                            audioSource.loop = false;
                        });
                }
            }
        }

        private void StopAllLoopingSoundEffects(int targetObjectId)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            foreach (var audioSource in audioSources)
            {
                // loop was copied from SoundEffect.loop when the source started, so only looping
                // effects are faded.
                if (audioSource.isPlaying && audioSource.loop)
                {
                    var tweenSettings = new TweenSettings
                    {
                        duration = 0.5f
                    };

                    Tween.AudioVolume(audioSource, 0f, tweenSettings)
                        .OnComplete(() =>
                        {
                            audioSource.Stop();
                            audioSource.clip = null;
                            audioSource.loop = false;
                        });
                }
            }
        }
    }
}
