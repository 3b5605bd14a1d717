/*
 * Links the helm throttle slider to the assigned ship. Player moves are clamped to the current
 * maximum and sent as a Helm.SetThrottle cue, while signals about maximum throttle and boosting
 * change the ceiling, the offline fill and the background. On enable it asks for the ship's
 * current throttle and writes it into the slider without sending a cue back. ClampThrottle runs
 * after every change and again each LateUpdate, so the slider, the stored throttle and the mask
 * fill stay under the ceiling.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Ship.Shared;
using VALVATOR.Scripting;
using deVoid.Utils;
using EditorAttributes;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class NavigationThrottleUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private CycleProtectedSlider throttleSlider;
        [SerializeField] private Image throttleMask;
        [SerializeField] private Image defaultThrottleBackground;
        [SerializeField] private Image boostingThrottleBackground;
        [SerializeField] private Image offlineIndicator;
        [SerializeField] private MonoBehaviorEventUtility monoBehaviorEventUtility;

        /// <summary>
        /// The ceiling comes from MaxConstrainedThrottleChangedSignal; 1 means no restriction.
        /// </summary>
        [SerializeField, ReadOnly] private float maxThrottle = 1f;
        private float _throttle;
        private bool _boosting;

        private bool _pauseUiNotificationCueExecution;
        
        private void Awake()
        {
            throttleSlider.OnValueChanged += OnThrottleSliderValueChanged;
            monoBehaviorEventUtility.onEnable.AddListener(RefreshThrottle);
            Signals.Get<MaxConstrainedThrottleChangedSignal>().AddListener(OnMaxConstrainedThrottleChanged);
            Signals.Get<BoostingChangedSignal>().AddListener(OnBoostingChanged);
        }

        private void OnDestroy()
        {
            throttleSlider.OnValueChanged -= OnThrottleSliderValueChanged;
            monoBehaviorEventUtility.onEnable.RemoveListener(RefreshThrottle);
            Signals.Get<MaxConstrainedThrottleChangedSignal>().RemoveListener(OnMaxConstrainedThrottleChanged);
            Signals.Get<BoostingChangedSignal>().RemoveListener(OnBoostingChanged);
        }

        private void RefreshThrottle()
        {
            Signals.Get<RequestHelmThrottleSignal>().Dispatch(assignedShip.Id, OnHelmThrottleRefreshed);
        }

        private void OnHelmThrottleRefreshed(int targetObjectId, float value)
        {
            // The flag brackets the write, so the value-changed handler ignores it and the
            // refreshed value is not sent back as a new cue.
            _pauseUiNotificationCueExecution = true;
            throttleSlider.Slider.value = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnThrottleSliderValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
            {
                return;
            }
            
            ClampThrottle();
            // The cue carries the clamped throttle, not the raw slider value.
            Cue.CreateAndExecute("Helm.SetThrottle", new MultipurposeFloatValueCue { value = _throttle }, assignedShip.Id);
        }

        private void OnMaxConstrainedThrottleChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) return;

            maxThrottle = value;
            // The offline fill shows the unavailable share: a ceiling of 0.6 fills 0.4 of the
            // indicator.
            offlineIndicator.fillAmount = 1 - maxThrottle;
            ClampThrottle();
        }
        
        private void LateUpdate()
        {
            ClampThrottle();
        }

        private void ClampThrottle()
        {
            // For example, a slider at 0.9 with a ceiling of 0.6 becomes 0.6 and is written back
            // through SetValueWithoutNotify; the mask fill follows the clamped value.
            _throttle = Mathf.Clamp(throttleSlider.Slider.value, 0f, maxThrottle);
            throttleSlider.SetValueWithoutNotify(_throttle);
            throttleMask.fillAmount = _throttle;
        }

        private void OnBoostingChanged(int targetObjectId, bool value)
        {
            if(assignedShip.Id != targetObjectId) return;

            _boosting = value;

            if (_boosting)
            {
                // Boosting pins the slider to the current ceiling; ending a boost leaves the
                // slider where it is and only swaps the backgrounds.
                throttleSlider.Slider.value = maxThrottle;
            }

            defaultThrottleBackground.enabled = !_boosting;
            boostingThrottleBackground.enabled = _boosting;
        }
    }
}
