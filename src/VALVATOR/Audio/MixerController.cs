/*
 * Fades an audio mixer parameter to a new volume when a volume-change signal for this ship's id
 * arrives. The incoming volume is read as a percentage, and both the current and target values are
 * turned into linear 0–1 gain. A PrimeTween tween moves between them over transitionDuration, and
 * each step is converted back to decibels and written to the mixer.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using PrimeTween;
using UnityEngine;
using UnityEngine.Audio;

namespace VALVATOR.Audio
{
    public class MixerController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip; 
        [SerializeField] private AudioMixer audioMixer;

        [SerializeField] private float transitionDuration = 1f;

        private void Awake()
        {
            Signals.Get<VolumeChangedSignal>().AddListener(SetVolume);
        }

        private void OnDestroy()
        {
            Signals.Get<VolumeChangedSignal>().RemoveListener(SetVolume);
        }

        private void SetVolume(int objectId, string parameterName, float volume)
        {
            if (assignedShip.Id != objectId)
                return;

            // Volume arrives as 0–100; for example 50 becomes 0.5, which maps to about -6.02 dB.
            float targetNormalized = volume * 0.01f;
            audioMixer.GetFloat(parameterName, out float currentDb);
            float currentNormalized = GetNormalizedVolumeFromDecibels(currentDb);

            Tween.Custom(currentNormalized, targetNormalized, transitionDuration, newVal =>
            {
                audioMixer.SetFloat(parameterName, GetDecibelsFromNormalizedVolume(newVal));
            });
        }

        private static float GetDecibelsFromNormalizedVolume(float normalizedVolume)
        {
            // A gain of 0 would give negative infinity from Log10, so it maps to -80 dB instead; 1
            // maps to 0 dB.
            return Mathf.Approximately(normalizedVolume, 0) ? -80f : Mathf.Log10(normalizedVolume) * 20f;
        }

        private static float GetNormalizedVolumeFromDecibels(float decibelVolume)
        {
            // -80 dB maps back to exactly 0 so silence round-trips; -20 dB gives 0.1.
            return Mathf.Approximately(decibelVolume, -80f) ? 0f : Mathf.Pow(10f, decibelVolume / 20f);
        }
    }
}
