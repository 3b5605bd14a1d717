/*
 * Plays an enter or exit hyperspace effect for the assigned ship: a ripple and flash pass, a
 * radial blur and a field-of-view zoom. These are driven by a progress value that PrimeTween runs
 * from 0 to 4 and back to 0, over four seconds each way. Start subscribes to the sound-loaded and
 * play signals and finds the two renderer features by name; audio clips arrive later through
 * request callbacks. PlayHyperjumpEffect filters by ship id and chains the two tweens with
 * callbacks that set the shared flags and play audio. EffectTick turns each progress value into
 * material parameters and a field of view.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using EditorAttributes;
using PrimeTween;
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using ZLinq;

namespace VALVATOR.Visuals.Effects
{
    public class HyperjumpEffect : MonoBehaviour
    {
        /// <summary>
        /// Only play signals carrying this ship's Id start the effect; the inspector buttons pass
        /// the same Id.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Material rippleFlashMaterial;
        [SerializeField] private Material radialBlurMaterial;
        [SerializeField] private Camera viewscreenCamera;
        [SerializeField] private UniversalRendererData rendererData;
        [SerializeField] private AnimationCurve zoomCurve;
        [SerializeField] private AudioSource audioSource;

        /// <summary>
        /// Current position on the 0 to 4 progress scale, shown read-only in the inspector.
        /// </summary>
        [SerializeField, ReadOnly, Range(0f, 4f)] private float progress;
        /// <summary>
        /// Selects EffectTick's branch: true while progress rises (blur grows), false while it
        /// falls (field of view eases back).
        /// </summary>
        [SerializeField, ReadOnly] private bool windingUp = true;
        /// <summary>
        /// Set from the first callback until the last; it keeps the ripple and flash feature on and
        /// makes a new play stop the old sequence first.
        /// </summary>
        [SerializeField, ReadOnly] private bool effectInProgress;
        
        private ScriptableRendererFeature _hyperjumpEffectFeature;
        private ScriptableRendererFeature _radialBlurFeature;
        
        /// <summary>
        /// Handle to the running sequence, kept so a restart can stop it.
        /// </summary>
        private Sequence _currentSequence;
        
        // Audio clips
        private AudioClip _windUpAudioClip;
        /// <summary>
        /// Both clips stay null until the request callbacks set them; playback skips any clip that
        /// is still null.
        /// </summary>
        private AudioClip _appearAudioClip;

        // Cached values for reset
        private float _originalFieldOfView;
        
        /// <summary>
        /// Cached property IDs spare a string lookup on every SetFloat call.
        /// </summary>
        private static readonly int RippleStrength = Shader.PropertyToID("_RippleStrength");
        private static readonly int FlashProgress = Shader.PropertyToID("_FlashProgress");
        private static readonly int RadialBlurStrength = Shader.PropertyToID("_RadialBlurStrength");
        
        private const float WideFov = 179f;
        
        private const string RippleFlashFeatureName = "HyperjumpRippleAndFlash";
        private const string RadialBlurFeatureName = "RadialBlur";
        /// <summary>
        /// Points on the progress scale: the ripple spans 0 to 4, the flash 3.5 to 4 and the zoom 3
        /// to 4. RippleDuration is also each tween's length in seconds.
        /// </summary>
        private const float RippleStartTime = 0f;
        private const float RippleDuration = 4.0f;
        private const float FlashStartTime = 3.5f;
        private const float FlashDuration = 0.5f;
        private const float ZoomStartTime = 3.0f;
        private const float ZoomDuration = 1.0f;
        
        /// <summary>
        /// Ids sent with RequestSoundEffectAudioClipSignal to ask for the two clips.
        /// </summary>
        private const string WindUpAudioClipId = "EmergencyPortal";
        private const string AppearAudioClipId = "HyperspaceAppear";

        private void Start()
        {
            // Clips can only be requested once sound effects are loaded, so the request waits for
            // this signal.
            Signals.Get<SoundEffectsLoadedSignal>().AddListener(OnSoundEffectsLoaded);
            Signals.Get<HyperjumpEffectPlayedSignal>().AddListener(PlayHyperjumpEffectEntryPoint);
            Signals.Get<ExitHyperspaceEffectPlayedSignal>().AddListener(PlayExitHyperspaceEffectEntryPoint);
            
            // Matched by asset name, ignoring case; a missing first feature returns before the
            // second lookup.
            _hyperjumpEffectFeature = rendererData.rendererFeatures.AsValueEnumerable().FirstOrDefault(feature => feature.name.Equals(RippleFlashFeatureName, StringComparison.OrdinalIgnoreCase));

            if (_hyperjumpEffectFeature == null)
            {
                Debug.LogError("[Hyperjump] Hyperjump effect feature 'HyperjumpRippleAndFlash' not found in renderer data.");
                return;
            }
            
            _hyperjumpEffectFeature.SetActive(false);
            
            _radialBlurFeature = rendererData.rendererFeatures.AsValueEnumerable().FirstOrDefault(feature => feature.name.Equals(RadialBlurFeatureName, StringComparison.OrdinalIgnoreCase));
            
            if (_radialBlurFeature == null)
            {
                Debug.LogError("[Hyperjump] Radial blur feature 'RadialBlur' not found in renderer data.");
                return;
            }
            
            _radialBlurFeature.SetActive(false);
        }
        
        private void OnDestroy()
        {
            Signals.Get<SoundEffectsLoadedSignal>().RemoveListener(OnSoundEffectsLoaded);
            Signals.Get<HyperjumpEffectPlayedSignal>().RemoveListener(PlayHyperjumpEffectEntryPoint);
            Signals.Get<ExitHyperspaceEffectPlayedSignal>().RemoveListener(PlayExitHyperspaceEffectEntryPoint);
        }
        
        private void OnSoundEffectsLoaded()
        {
            // Each request carries a callback that stores the returned clip in its field.
            Signals.Get<RequestSoundEffectAudioClipSignal>().Dispatch(WindUpAudioClipId, SetWindUpAudioClip);
            Signals.Get<RequestSoundEffectAudioClipSignal>().Dispatch(AppearAudioClipId, SetAppearAudioClip);
            Signals.Get<RequestSoundEffectAudioClipSignal>().Dispatch(AppearAudioClipId, SetAppearAudioClip);
        }
        
        private void SetWindUpAudioClip(AudioClip audioClip, bool varyPitch)
        {
            _windUpAudioClip = audioClip;
        }
        
        private void SetAppearAudioClip(AudioClip audioClip, bool varyPitch)
        {
            _appearAudioClip = audioClip;
        }
        
        private void EffectTick(float effectProgress)
        {
            progress = effectProgress;

            _hyperjumpEffectFeature.SetActive(effectInProgress);
            // The blur feature is on only while progress is at least 3: the last second of the
            // rise and the first second of the fall.
            _radialBlurFeature.SetActive(progress >= ZoomStartTime);
            
            // Ripple effect
            float rippleStrength = Mathf.Lerp(0f, 2, (progress - RippleStartTime) / RippleDuration) * 0.01f;
            // Ripple grows linearly and is scaled by 0.01: progress 2 gives 0.01 and progress 4
            // gives 0.02, and the fall shrinks it back to 0.
            rippleFlashMaterial.SetFloat(RippleStrength, rippleStrength);
            
            // Flash effect
            float flashProgress = Mathf.Clamp01((progress - FlashStartTime) / FlashDuration);
            // Zero below 3.5 and 1 at progress 4, so the flash peaks where the two tweens meet and
            // fades again over the first half second of the fall.
            rippleFlashMaterial.SetFloat(FlashProgress, flashProgress);
            
            // Zoom
            float radialBlurStrength = 0f;
            if (windingUp)
            {
                // Rises from 0 at progress 3 to 0.75 at 4, with 3.5 giving 0.375; Lerp clamps, so
                // lower progress stays at 0.
                radialBlurStrength = Mathf.Lerp(0f, 0.75f, (progress - ZoomStartTime) /
                    ZoomDuration);
            }
            else
            {
                radialBlurStrength = 0f;
                // InverseLerp(4, 3, progress) maps 4 to 0 and 3 to 1, and clamps below 3. The
                // camera therefore follows zoomCurve from WideFov back to the original during the
                // first second of the fall, then holds the curve's end value until the final
                // callback.
                viewscreenCamera.fieldOfView = Mathf.Lerp(WideFov, _originalFieldOfView, zoomCurve.Evaluate(Mathf.InverseLerp(
                    RippleDuration, ZoomStartTime, progress)));
            }
            radialBlurMaterial.SetFloat(RadialBlurStrength, radialBlurStrength);
        }
        
        [Button("Enter Hyperspace")]
        private void EnterHyperspace()
        {
            // Passes this ship's own Id, so the filter in PlayHyperjumpEffect lets it through.
            PlayHyperjumpEffectEntryPoint(assignedShip.Id);
        }
        
        [Button("Exit Hyperspace")]
        private void ExitHyperspace()
        {
            PlayExitHyperspaceEffectEntryPoint(assignedShip.Id);
        }
        
        private void PlayHyperjumpEffectEntryPoint(int objectId)
        {
            PlayHyperjumpEffect(objectId, true);
        }
        
        private void PlayExitHyperspaceEffectEntryPoint(int objectId)
        {
            // Exit skips only the wind-up sound; the appear sound at the midpoint still plays.
            PlayHyperjumpEffect(objectId, playWindUpSound: false);
        }
        
        private void PlayHyperjumpEffect(int objectId, bool playWindUpSound)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }
            
            if (effectInProgress)
            {
                // A stopped sequence skips its final callback, so the field of view is restored
                // before being cached again.
                _currentSequence.Stop();
                viewscreenCamera.fieldOfView = _originalFieldOfView;
            }
            
            _originalFieldOfView = viewscreenCamera.fieldOfView;
            
            // Eight seconds in total: 4 s from 0 up to 4, then 4 s back to 0.
            _currentSequence = Sequence.Create()
                .ChainCallback(() =>
                {
                    effectInProgress = true;
                    windingUp = true;

                    // Returning here skips only the audio; the flags above are already set.
                    if (!playWindUpSound || _windUpAudioClip == null)
                    {
                        return;
                    }
                    
                    audioSource.clip = _windUpAudioClip;
                    audioSource.Play();
                })
                .Chain(Tween.Custom(RippleStartTime, RippleDuration, RippleDuration, EffectTick, Ease.Linear))
                .ChainCallback(() =>
                {
                    windingUp = false;
                    
                    if (_appearAudioClip == null)
                    {
                        return;
                    }
                    
                    // Stopping first cuts off the wind-up sound if it is still playing.
                    audioSource.Stop();
                    audioSource.clip = _appearAudioClip;
                    audioSource.Play();
                })
                .Chain(Tween.Custom(RippleDuration, RippleStartTime, RippleDuration, EffectTick, Ease.Linear))
                .ChainCallback(() =>
                {
                    // Clearing the flag ends the run; the features are turned off and the exact
                    // original field of view restored.
                    effectInProgress = false;

                    _hyperjumpEffectFeature.SetActive(false);
                    _radialBlurFeature.SetActive(false);
                    viewscreenCamera.fieldOfView = _originalFieldOfView;
                });
        }
    }
}
