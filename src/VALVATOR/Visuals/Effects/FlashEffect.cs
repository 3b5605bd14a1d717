/*
 * Plays a short flash and zoom on the viewscreen by driving two URP renderer features, their
 * materials, the camera field of view and a set of particle systems from one PrimeTween sequence.
 * Start finds the features by name in the renderer data and switches them off. PlayFlashEffect
 * chains a wind-up tween of a progress value from 3.25 to 4, then a wind-down from 4 to 3.5, with
 * callbacks before, between and after. Each tween step calls EffectTick, which turns progress into
 * shader values and a field of view. The shared effectInProgress flag stops the particle speed
 * methods from overriding the sequence.
 */
using System;
using EditorAttributes;
using PrimeTween;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using ZLinq;

namespace VALVATOR.Visuals.Effects
{
    public class FlashEffect : MonoBehaviour
    {
        [SerializeField] private Material rippleFlashMaterial;
        [SerializeField] private Material radialBlurMaterial;
        [SerializeField] private ParticleSystem[] particleSystems;
        [SerializeField] private Camera viewscreenCamera;
        [SerializeField] private UniversalRendererData rendererData;
        [SerializeField] private AnimationCurve zoomCurve;
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip flashAudioClip;

        /// <summary>
        /// Current position on the same progress scale as the time constants below, shown read-only
        /// in the inspector.
        /// </summary>
        [SerializeField, ReadOnly, Range(0f, 4f)] private float progress;
        /// <summary>
        /// Selects EffectTick's branch: true during the wind-up tween, where radial blur grows, and
        /// false during the wind-down, where the field of view eases back.
        /// </summary>
        [SerializeField, ReadOnly] private bool windingUp = true;
        /// <summary>
        /// True from the sequence's first callback until its last. EffectTick keeps the ripple and
        /// flash feature on from it, and a new play stops the old sequence first while it is set.
        /// </summary>
        [SerializeField, ReadOnly] private bool effectInProgress;
        
        private ScriptableRendererFeature _hyperjumpEffectFeature;
        private ScriptableRendererFeature _radialBlurFeature;

        private Sequence _currentSequence;
        /// <summary>
        /// Field of view before the effect. It is restored at the end or on restart, and EffectTick
        /// eases towards it from WideFov.
        /// </summary>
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
        /// These are points on the progress scale, not seconds from play: the sequence covers only
        /// 3.25 to 4 and back to 3.5. ZoomDuration and FlashDuration double as the two tweens'
        /// lengths in seconds.
        /// </summary>
        private const float RippleDuration = 4.0f;
        private const float FlashStartTime = 3.5f;
        private const float FlashDuration = 0.5f;
        private const float ZoomStartTime = 3.25f;
        private const float ZoomDuration = 0.75f;
        
        /// <summary>
        /// Particle simulation speeds: 1 is normal, 10 is set by SpeedUpParticles, and 20 is used
        /// during the wind-up.
        /// </summary>
        private const float ParticleStartSpeed = 1.0f;
        private const float ParticleEndSpeed = 20.0f;
        private const float ParticleMidSpeed = 10.0f;

        private void Start()
        {
            // Features are matched by asset name, ignoring case; FirstOrDefault yields null when
            // none matches.
            _hyperjumpEffectFeature = rendererData.rendererFeatures.AsValueEnumerable().FirstOrDefault(feature => feature.name.Equals(RippleFlashFeatureName, StringComparison.OrdinalIgnoreCase));

            if (_hyperjumpEffectFeature == null)
            {
                Debug.LogError("[FlashEffect] Flash effect feature 'HyperjumpRippleAndFlash' not found in renderer data.");
                // Returning here also leaves the radial blur feature unlooked-up.
                return;
            }
            
            // Both features start switched off, so nothing extra is drawn until a flash plays.
            _hyperjumpEffectFeature.SetActive(false);
            
            _radialBlurFeature = rendererData.rendererFeatures.AsValueEnumerable().FirstOrDefault(feature => feature.name.Equals(RadialBlurFeatureName, StringComparison.OrdinalIgnoreCase));
            
            if (_radialBlurFeature == null)
            {
                Debug.LogError("[FlashEffect] Radial blur feature 'RadialBlur' not found in renderer data.");
                return;
            }
            
            _radialBlurFeature.SetActive(false);
        }

        private void EffectTick(float effectProgress)
        {
            progress = effectProgress;

            // Re-applied on every step, which keeps the feature on for the whole sequence.
            _hyperjumpEffectFeature.SetActive(effectInProgress);
            // Blur is drawn from progress 3.25 upward; both tweens stay between 3.25 and 4, so it
            // stays on until the final callback.
            _radialBlurFeature.SetActive(progress >= ZoomStartTime);
            
            // Ripple effect
            rippleFlashMaterial.SetFloat(RippleStrength, 0f);
            
            // Flash effect
            float flashProgress = Mathf.Clamp01((progress - FlashStartTime) / FlashDuration);
            // The flash ramps over the last half unit: progress 3.5 gives 0, 3.75 gives 0.5 and 4
            // gives 1. During the wind-down it falls from 1 back to 0.
            rippleFlashMaterial.SetFloat(FlashProgress, flashProgress);
            
            // Zoom
            float radialBlurStrength = 0f;
            // Mathf.Lerp clamps its t, so strength is 0 at progress 3.25, 0.375 at 3.625 and 0.75
            // at 4.
            if (windingUp)
            {
                radialBlurStrength = Mathf.Lerp(0f, ZoomDuration, (progress - ZoomStartTime) /
                    ZoomDuration);
            }
            else
            {
                radialBlurStrength = 0f;
                // InverseLerp(4, 3.25, progress) maps 4 to 0 and 3.5 to about 0.67, so the
                // wind-down covers only about two-thirds of zoomCurve. The final callback then
                // sets the exact original field of view.
                viewscreenCamera.fieldOfView = Mathf.Lerp(WideFov, _originalFieldOfView, zoomCurve.Evaluate(Mathf.InverseLerp(
                    RippleDuration, ZoomStartTime, progress)));
            }
            // Written in both branches, so blur strength drops to 0 as soon as the wind-down
            // starts, while the feature is still active.
            radialBlurMaterial.SetFloat(RadialBlurStrength, radialBlurStrength);
        }
        
        [Button("Play Flash Effect")]
        public void PlayFlashEffect(bool playSoundEffect = true)
        {
            if (effectInProgress)
            {
                // A stopped sequence skips its final callback, so the field of view is restored
                // here before being cached again. Otherwise a widened value such as 179 would be
                // saved as the original.
                _currentSequence.Stop();
                viewscreenCamera.fieldOfView = _originalFieldOfView;
            }
            
            _originalFieldOfView = viewscreenCamera.fieldOfView;
            
            // Lasts 1.25 seconds in total: a 0.75 s wind-up, then a 0.5 s wind-down.
            _currentSequence = Sequence.Create()
                .ChainCallback(() =>
                {
                    effectInProgress = true;
                    windingUp = true;
                    
                    // Speed up particles at start
                    foreach (var ps in particleSystems)
                    {
                        var main = ps.main;
                        // During the wind-up the particles run at 20 times normal speed.
                        main.simulationSpeed = ParticleEndSpeed;
                    }
                })
                .Chain(Tween.Custom(ZoomStartTime, RippleDuration, ZoomDuration, EffectTick, Ease.Linear))
                .ChainCallback(() =>
                {
                    windingUp = false;
                    
                    // Stop particles at end
                    foreach (var ps in particleSystems)
                    {
                        var main = ps.main;
                        main.simulationSpeed = ParticleStartSpeed;
                        // Particles are stopped and their objects disabled at the peak;
                        // ResetParticles brings them back.
                        ps.Stop();
                        ps.gameObject.SetActive(false);
                    }
                    
                    // Without a clip the callback ends here, after the particles have already been
                    // handled.
                    if (flashAudioClip == null)
                    {
                        return;
                    }

                    audioSource.Stop();
                    audioSource.clip = flashAudioClip;
                    // When playSoundEffect is false, any playing audio is still stopped and the
                    // clip assigned; only Play is skipped.
                    if (playSoundEffect)
                    {
                        audioSource.Play();
                    }
                    
                })
                .Chain(Tween.Custom(RippleDuration, FlashStartTime, FlashDuration, EffectTick, Ease.Linear))
                .ChainCallback(() =>
                {
                    // Clearing the flag lets the particle speed methods act again. The features
                    // are then turned off and the exact field of view restored.
                    effectInProgress = false;

                    _hyperjumpEffectFeature.SetActive(false);
                    _radialBlurFeature.SetActive(false);
                    viewscreenCamera.fieldOfView = _originalFieldOfView;
                });
        }
        
        [Button("Reset Particles")]
        private void ResetParticles()
        {
            // Undoes the end of a flash: each particle object is re-enabled at normal speed and
            // started again.
            foreach (var ps in particleSystems)
            {
                var main = ps.main;
                main.simulationSpeed = ParticleStartSpeed;
                ps.gameObject.SetActive(true);
                ps.Play();
            }
        }
        
        public void SpeedUpParticles()
        {
            // Ignored while the flash runs so it cannot override the speeds the sequence sets.
            if (effectInProgress)
            {
                return;
            }
            
            foreach (var ps in particleSystems)
            {
                var main = ps.main;
                main.simulationSpeed = ParticleMidSpeed;
            }
        }
        
        public void RestoreParticles()
        {
            // Same guard as SpeedUpParticles, so a running flash keeps its own particle speeds.
            if (effectInProgress)
            {
                return;
            }
            
            foreach (var ps in particleSystems)
            {
                var main = ps.main;
                main.simulationSpeed = ParticleStartSpeed;
            }
        }
    }
}
