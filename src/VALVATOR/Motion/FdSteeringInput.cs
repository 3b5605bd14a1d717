/*
 * Lets the helm UI take over flight-director steering for one ship. A UI toggle switches the
 * override, and the horizontal and vertical command signals, the ship id and a keyboard input
 * source are handed to SteeringInputBase. Toggle changes flow through SetFdSteeringOverride, which
 * stores the flag and sends a Helm.SetFdOverrideSteering cue for the assigned ship.
 * Override-changed signals from elsewhere are mirrored back onto the toggle, which then runs that
 * same path.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using EditorAttributes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Joystick = UnityEngine.RectTransform;

namespace VALVATOR.Motion
{
    public class FdSteeringInput : SteeringInputBase
    {
        [Space(10f)]
        [SerializeField] private AssignedShip assignedShip;
        
        [SerializeField] private Toggle overrideSteeringToggle;
        [SerializeField][ReadOnly] private bool overrideSteering;
        
        private SetFdHorizontalCommandSignal _horizontalSignal;
        private SetFdVerticalCommandSignal _verticalSignal;
        
        private ISteeringInputSource _inputSource;
        
        protected override deVoid.Utils.ASignal<int, float> HorizontalSignal => _horizontalSignal;
        protected override deVoid.Utils.ASignal<int, float> VerticalSignal => _verticalSignal;
        protected override int TargetObjectId => assignedShip.Id;
        /// <summary>
        /// The override flag set by the toggle is exposed as IsEnabled, so the toggle state decides
        /// whether this input counts as enabled.
        /// </summary>
        protected override bool IsEnabled => overrideSteering;
        protected override ISteeringInputSource InputSource => _inputSource;

        private void Awake()
        {
            _horizontalSignal = deVoid.Utils.Signals.Get<SetFdHorizontalCommandSignal>();
            _verticalSignal = deVoid.Utils.Signals.Get<SetFdVerticalCommandSignal>();
            
            // The input source is created once in Awake and returned by InputSource from then on.
            _inputSource = new KeyboardSteeringInputSource();
        }

        private void OnEnable()
        {
            // Listeners are tied to OnEnable and OnDisable, so while the component is disabled
            // neither toggle clicks nor override signals reach it.
            overrideSteeringToggle.onValueChanged.AddListener(SetFdSteeringOverride);
            deVoid.Utils.Signals.Get<FdSteeringOverrideChangedSignal>().AddListener(OnSetOverrideFromSignal);
        }

        private void OnDisable()
        {
            overrideSteeringToggle.onValueChanged.RemoveListener(SetFdSteeringOverride);
            deVoid.Utils.Signals.Get<FdSteeringOverrideChangedSignal>().RemoveListener(OnSetOverrideFromSignal);
        }

        private void OnSetOverrideFromSignal(int targetObjectId, bool newValue)
        {
            // The signal carries a ship id, and only signals matching the assigned ship are
            // handled.
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            // Setting isOn raises onValueChanged, which runs SetFdSteeringOverride and sends the
            // cue. When the toggle already shows the requested value, nothing is changed and no
            // cue is sent.
            if (overrideSteeringToggle.isOn == newValue)
            {
                return;
            }
            overrideSteeringToggle.isOn = newValue;
        }

        private void SetFdSteeringOverride(bool value)
        {
            overrideSteering = value;
            Cue.CreateAndExecute(
                "Helm.SetFdOverrideSteering",
                new MultipurposeBoolValueCue { value = value },
                assignedShip.Id
            );
        }
    }
}
