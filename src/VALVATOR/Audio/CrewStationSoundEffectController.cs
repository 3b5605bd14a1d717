/*
 * Plays short crew-station sound effects when a PlayCrewStationSoundEffectSignal carrying an
 * effect type is dispatched, listening only while the component is enabled. Each request looks up
 * that type's settings in the serialized dictionary and is dropped if it falls within that type's
 * cooldown. Otherwise the clip plays on the first pooled AudioSource that is not currently
 * playing, with pitch optionally randomized around 1. Cooldown timestamps live on each per-type
 * entry, so different effect types throttle independently.
 */
using System;
using AYellowpaper.SerializedCollections;
using deVoid.Utils;
using ZLinq;
using UnityEngine;

namespace VALVATOR.Audio
{
    public class CrewStationSoundEffectController : MonoBehaviour
    {
        public class PlayCrewStationSoundEffectSignal : ASignal<CrewStationSoundEffectType> { }
        
        [Serializable]
        private class CrewStationSoundEffect
        {
            public CrewStationSoundEffectType type;
            public AudioClip clip;
            public bool varyPitch = true;
            public float cooldown = 0.5f;
            /// <summary>
            /// Starting far in the past lets the first request pass the cooldown check, e.g. at
            /// Time.time 2, 2 - (-1000) = 1002, which is not below 0.5.
            /// </summary>
            [HideInInspector] public float lastPlayedTime = -1000f;
        }
        
        public enum CrewStationSoundEffectType
        {
            BasicBeep,
            Calculating,
            Completed,
            Failed,
            Negative,
            Processing,
            Single,
            Switching,
            Thinking,
            Accepted,
            Working,
            Alert,
            ButtonComplete,
            ButtonFailed,
            MessageOpened,
            Module,
            Shield,
            SynthesisCompleted,
            SynthesisFailed,
            TabChange,
            Toggle,
            WarningTemperature,
        }

        #region Serialized
        [SerializeField] private AudioSource[] audioSources;
        [SerializeField] private float pitchVariance = 0.1f;
        [SerializeField] private SerializedDictionary<CrewStationSoundEffectType, CrewStationSoundEffect> soundEffects = new();
        #endregion

        #region MonoBehaviour Messages
        private void OnEnable()
        {
            Signals.Get<PlayCrewStationSoundEffectSignal>().AddListener(PlayCrewStationSoundEffect);
        }

        private void OnDisable()
        {
            Signals.Get<PlayCrewStationSoundEffectSignal>().RemoveListener(PlayCrewStationSoundEffect);
        }
        #endregion

        #region Private Methods
        private void PlayCrewStationSoundEffect(CrewStationSoundEffectType soundEffectType)
        {
            // The indexer throws if this type has no entry in the dictionary, so every type that
            // can be signalled needs one configured.
            var soundEffect = soundEffects[soundEffectType];
            
            // Check cooldown
            if (Time.time - soundEffect.lastPlayedTime < soundEffect.cooldown)
                return;
                
            // The timestamp is stored before a free source is found, so a request dropped for lack
            // of a source still starts the cooldown.
            soundEffect.lastPlayedTime = Time.time;
            
            var audioSource = audioSources.AsValueEnumerable().FirstOrDefault(src => !src.isPlaying);
            
            if (audioSource == null)
            {
                Debug.LogWarning("[SoundEffectController] No available audio source to play sound effect.");
                return;
            }
            
            audioSource.clip = soundEffect.clip;
            audioSource.volume = 1;
            // With pitchVariance 0.1 the pitch is drawn from 0.9 to 1.1; effects with varyPitch
            // off reset it to 1, because sources are reused between effects.
            audioSource.pitch = soundEffect.varyPitch ? UnityEngine.Random.Range(1 - pitchVariance, 1 + pitchVariance) : 1;
            audioSource.Play();
        }
        #endregion
    }
}
