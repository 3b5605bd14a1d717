/*
 * Drives the flight-director throttle override for one ship from a UI toggle and slider. Toggling
 * sends a Helm.SetFdOverrideThrottle cue, and the stored override flag, exposed as IsEnabled, goes
 * to ThrottleInputBase along with the throttle signal and target id. Override and throttle values
 * announced by signals are written back onto the toggle, slider container and slider. While that
 * happens, a pause flag stops the toggle handler from sending the cue again.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using EditorAttributes;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using Joystick = UnityEngine.RectTransform;

namespace VALVATOR.Motion
{
    public class FdThrottleInput : ThrottleInputBase
    {
        [Space(10f)]
        [SerializeField] private AssignedShip assignedShip;
        
        [SerializeField] private Toggle overrideThrottleToggle;
        [SerializeField][ReadOnly] private bool overrideThrottle;
        
        [Space(10f)]
        [SerializeField] private Slider throttleSlider;
        [SerializeField] private GameObject throttleSliderContainer;
        
        private SetFdThrottleCommandSignal _throttleSignal;
        
        /// <summary>
        /// True only while a signal handler is writing to the UI. SetFdThrottleOverride checks it
        /// so that toggle changes made by code produce no cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        
        protected override deVoid.Utils.ASignal<int, float> ThrottleSignal => _throttleSignal;
        protected override int TargetObjectId => assignedShip.Id;
        protected override bool IsEnabled => overrideThrottle;

        private void Awake()
        {
            _throttleSignal = deVoid.Utils.Signals.Get<SetFdThrottleCommandSignal>();

            // Subscribing in Awake and unsubscribing in OnDestroy keeps these listeners active
            // even while the component is disabled.
            overrideThrottleToggle.onValueChanged.AddListener(SetFdThrottleOverride);
            throttleSlider.onValueChanged.AddListener(SetThrottle);
            
            deVoid.Utils.Signals.Get<FdThrottleOverrideChangedSignal>().AddListener(OnSetOverrideFromSignal);
            deVoid.Utils.Signals.Get<FdThrottleChangedSignal>().AddListener(OnSetThrottleFromSignal);
        }

        private void OnDestroy()
        {
            overrideThrottleToggle.onValueChanged.RemoveListener(SetFdThrottleOverride);
            throttleSlider.onValueChanged.RemoveListener(SetThrottle);
            
            deVoid.Utils.Signals.Get<FdThrottleOverrideChangedSignal>().RemoveListener(OnSetOverrideFromSignal);
            deVoid.Utils.Signals.Get<FdThrottleChangedSignal>().RemoveListener(OnSetThrottleFromSignal);
        }

        private void OnSetOverrideFromSignal(int targetObjectId, bool newValue)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // Setting isOn below raises onValueChanged and calls SetFdThrottleOverride
            // synchronously. The flag makes that call return early, so the signal's value is
            // stored directly here and no cue is echoed back.
            _pauseUiNotificationCueExecution = true;
            overrideThrottle = newValue;
            overrideThrottleToggle.isOn = newValue;
            // The slider container is visible only while the override is on.
            throttleSliderContainer.SetActive(newValue);
            _pauseUiNotificationCueExecution = false;
        }

        private void SetFdThrottleOverride(bool value)
        {
            if (_pauseUiNotificationCueExecution)
            {
                return;
            }
            
            // For changes made by the user, the flag is stored before the cue goes out, keeping
            // IsEnabled in step with the toggle.
            overrideThrottle = value;
            Cue.CreateAndExecute(
                "Helm.SetFdOverrideThrottle",
                new MultipurposeBoolValueCue { value = value },
                assignedShip.Id
            );
        }

        private void OnSetThrottleFromSignal(int targetObjectId, float newValue)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            _pauseUiNotificationCueExecution = true;
            // SetValueWithoutNotify updates the slider without raising onValueChanged, so
            // SetThrottle is not called for values that came from the signal.
            throttleSlider.SetValueWithoutNotify(newValue);
            _pauseUiNotificationCueExecution = false;
        }
    }
}
