/*
 * Applies per-ship visual settings that arrive as signals. It toggles scene objects, scales and
 * rotates the stage lights, and switches post-processing overrides in a shared URP volume profile.
 * Start subscribes every handler and then looks up the overrides once, and OnDestroy removes the
 * same handlers. Each handler first drops signals whose id differs from assignedShip.Id. Light
 * intensities are set relative to the values captured in Awake, and boosting animates lens
 * distortion with a tween that each new boost signal stops and replaces.
 */
using CW.Common;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using PrimeTween;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace VALVATOR.Visuals.Effects
{
    public class EffectsController : MonoBehaviour
    {
        /// <summary>
        /// Its Id is compared with the objectId of every incoming signal, so only settings
        /// addressed to this ship take effect.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private GameObject spaceMotionEffects;
        [SerializeField] private GameObject infiniteGasCloud;
        [SerializeField] private GameObject headlight;
        /// <summary>
        /// InitEffectStack reads the overrides from this profile once, and the toggle handlers then
        /// edit those override components directly.
        /// </summary>
        [SerializeField] private VolumeProfile globalVolumeProfile;

        [Header("Boost Effect"), SerializeField, Range(-1f, 1f)] 
        private float boostDistortionIntensity = -0.75f;
        /// <summary>
        /// Seconds for either boost transition, whatever intensity it starts from, so a reversal
        /// near the start still takes the full time.
        /// </summary>
        [SerializeField] private float boostTransitionDuration = 2f;
        
        [Header("Stage Lighting")]
        [SerializeField] private Transform lightRig;
        [SerializeField] private CwLightIntensity mainLight;
        [SerializeField] private Light fillLight;

        // Effect stack
        private Vignette _vignette;
        private Bloom _bloom;
        private ScreenSpaceLensFlare _lensFlares;
        private ChromaticAberration _chromaticAberration;
        private LensDistortion _lensDistortion;
        /// <summary>
        /// Handle to the running boost transition, kept so the next boost signal can stop it before
        /// starting another.
        /// </summary>
        private Tween _boostTween;

        // Stage lights
        private float _mainLightStartIntensity;
        private float _fillLightStartIntensity;

        private void Awake()
        {
            // Captured in Awake, before Start subscribes the intensity handler, so each signal
            // scales the authored value rather than the result of the previous signal.
            _mainLightStartIntensity = mainLight.IntensityInURP;
            _fillLightStartIntensity = fillLight.intensity;
        }

        private void Start()
        {
            Signals.Get<SpaceMotionEffectsChangedSignal>().AddListener(SpaceMotionEffectsChanged);
            Signals.Get<InfiniteGasCloudChangedSignal>().AddListener(InfiniteGasCloudChanged);
            Signals.Get<HeadlightChangedSignal>().AddListener(HeadlightChanged);
            Signals.Get<StageLightIntensityChangedSignal>().AddListener(StageLightIntensityChanged);
            Signals.Get<StageLightRotationChangedSignal>().AddListener(StageLightRotationChanged);
            Signals.Get<BloomChangedSignal>().AddListener(BloomChanged);
            Signals.Get<VignetteChangedSignal>().AddListener(VignetteChanged);
            Signals.Get<LensFlaresChangedSignal>().AddListener(LensFlaresChanged);
            Signals.Get<ChromaticAberrationChangedSignal>().AddListener(ChromaticAberrationChanged);
            Signals.Get<BoostingChangedSignal>().AddListener(BoostingChanged);
            
            // Runs after the subscriptions; the override fields stay null until here, and the
            // handlers that use them return early while null.
            InitEffectStack();
        }
        
        private void OnDestroy()
        {
            // Removes the same handlers Start added, so a destroyed controller is no longer
            // invoked by these signals.
            Signals.Get<SpaceMotionEffectsChangedSignal>().RemoveListener(SpaceMotionEffectsChanged);
            Signals.Get<InfiniteGasCloudChangedSignal>().RemoveListener(InfiniteGasCloudChanged);
            Signals.Get<HeadlightChangedSignal>().RemoveListener(HeadlightChanged);
            Signals.Get<StageLightIntensityChangedSignal>().RemoveListener(StageLightIntensityChanged);
            Signals.Get<StageLightRotationChangedSignal>().RemoveListener(StageLightRotationChanged);
            Signals.Get<BloomChangedSignal>().RemoveListener(BloomChanged);
            Signals.Get<VignetteChangedSignal>().RemoveListener(VignetteChanged);
            Signals.Get<LensFlaresChangedSignal>().RemoveListener(LensFlaresChanged);
            Signals.Get<ChromaticAberrationChangedSignal>().RemoveListener(ChromaticAberrationChanged);
            Signals.Get<BoostingChangedSignal>().RemoveListener(BoostingChanged);
        }

        private void InitEffectStack()
        {
            // TryGet hands back the profile's override component, or leaves the field null when
            // the profile lacks it; a missing effect only logs a warning, and its handler then
            // does nothing.
            if (!globalVolumeProfile.TryGet(out _vignette))
            {
                Debug.LogWarning("[EffectsController] Global Post-Processing Volume doesn't have a Vignette effect.");
            }

            if (!globalVolumeProfile.TryGet(out _bloom))
            {
                Debug.LogWarning("[EffectsController] Global Post-Processing Volume doesn't have a Bloom effect.");
            }

            if (!globalVolumeProfile.TryGet(out _lensFlares))
            {
                Debug.LogWarning("[EffectsController] Global Post-Processing Volume doesn't have a Lens Flare effect.");
            }

            if (!globalVolumeProfile.TryGet(out _chromaticAberration))
            {
                Debug.LogWarning("[EffectsController] Global Post-Processing Volume doesn't have a Chromatic Aberration effect.");
            }
            
            if (!globalVolumeProfile.TryGet(out _lensDistortion))
            {
                Debug.LogWarning("[EffectsController] Global Post-Processing Volume doesn't have a Lens Distortion effect.");
            }
            else
            {
                // Lens distortion starts off; only BoostingChanged switches it on, and its
                // boost-off transition switches it off again when it finishes.
                _lensDistortion.active = false;
            }
        }
        
        private void SpaceMotionEffectsChanged(int objectId, bool value)
        {
            // Signals reach every listener, so each handler ignores ids that belong to another
            // ship.
            if (assignedShip.Id != objectId)
            {
                return;
            }
            
            spaceMotionEffects.SetActive(value);
        }
        
        private void InfiniteGasCloudChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }
            
            infiniteGasCloud.SetActive(value);
        }

        private void HeadlightChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }
            
            headlight.SetActive(value);
        }

        private void StageLightIntensityChanged(int objectId, float value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }

            // value is a multiplier on the Awake intensities: with a main light authored at 2 and
            // value 0.5 the light becomes 1, and value 1 restores the authored level.
            mainLight.IntensityInURP = value * _mainLightStartIntensity;
            fillLight.intensity = value * _fillLightStartIntensity;
        }
        
        private void StageLightRotationChanged(int objectId, Vector3 value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }

            // Sets an absolute world rotation, replacing the previous one rather than adding to
            // it.
            lightRig.eulerAngles = value;
        }
        
        private void BloomChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }

            // Null when the profile had no Bloom override; see InitEffectStack.
            if (_bloom == null)
            {
                return;
            }
            
            // Only the override's active flag changes; its parameter values are left as they are.
            _bloom.active = value;
        }
        
        private void VignetteChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }

            if (_vignette == null)
            {
                return;
            }
            
            _vignette.active = value;
        }
        
        private void LensFlaresChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }

            if (_lensFlares == null)
            {
                return;
            }
            
            _lensFlares.active = value;
        }
        
        private void ChromaticAberrationChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }

            if (_chromaticAberration == null)
            {
                return;
            }
            
            _chromaticAberration.active = value;
        }
        
        private void BoostingChanged(int objectId, bool value)
        {
            if (assignedShip.Id != objectId)
            {
                return;
            }
            
            if (_lensDistortion == null)
            {
                return;
            }

            // Stopping the running transition first keeps two tweens from writing the intensity at
            // once when boosting flips mid-transition.
            _boostTween.Stop();
            // Starting from the current value lets a reversal continue from where it was. For
            // example, releasing halfway through a 0 to -0.75 transition tweens from about -0.375
            // back to 0, still over the full boostTransitionDuration.
            float startIntensity = _lensDistortion.intensity.value;
            
            if (value)
            {
                // Activated before the tween starts, so the intensity changes are visible from its
                // first step.
                _lensDistortion.active = true;
                _boostTween = Tween.Custom(
                    startIntensity, 
                    boostDistortionIntensity, 
                    boostTransitionDuration, 
                    t =>
                    {
                        _lensDistortion.intensity.value = t;
                    },
                    Ease.InOutSine)
                    .OnComplete(() =>
                    {
                        // Writes the exact target so the final value does not depend on the last
                        // eased step.
                        _lensDistortion.intensity.value = boostDistortionIntensity;
                    });
            }
            else
            {
                _boostTween = Tween.Custom(
                    startIntensity, 
                    0f, 
                    boostTransitionDuration, 
                    t =>
                    {
                        _lensDistortion.intensity.value = t;
                    },
                    Ease.InOutSine)
                    .OnComplete(() =>
                    {
                        _lensDistortion.intensity.value = 0f;
                        // The override is switched off only after the intensity reaches 0. A
                        // boost-on signal that arrives earlier stops this tween and sets the
                        // override active again.
                        _lensDistortion.active = false;
                    });
            }
        }
    }
}
