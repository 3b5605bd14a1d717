/*
 * Steering input component that drives the helm from an on-screen joystick. Awake caches the
 * horizontal and vertical helm command signals. It wraps the assigned joystick in a
 * JoystickSteeringInputSource. The base class then dispatches the joystick values every frame,
 * tagged with the assigned ship's Id. With no joystick assigned, Awake logs an error and disables
 * the component, so Update never dispatches.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Template.UI;
using UnityEngine;

namespace VALVATOR.Motion
{
    public class OnscreenJoystickSteeringInput : SteeringInputBase
	{
        [Space(10)]
        [SerializeField] protected AssignedShip assignedShip;
        [SerializeField] protected OnscreenJoystick joystick;

        private SetHelmHorizontalCommandSignal _horizontalSignal;
        private SetHelmVerticalCommandSignal _verticalSignal;
        private ISteeringInputSource _inputSource;

        /// <summary>
        /// The concrete signal types are exposed as ASignal&lt;int, float&gt;, so the base class
        /// can dispatch ship Id and axis value without knowing which command it is.
        /// </summary>
        protected override ASignal<int, float> HorizontalSignal => _horizontalSignal;
        protected override ASignal<int, float> VerticalSignal => _verticalSignal;
        protected override int TargetObjectId => assignedShip.Id;
        protected override bool IsEnabled => true;
        protected override ISteeringInputSource InputSource => _inputSource;

        private void Awake()
        {
            _horizontalSignal = Signals.Get<SetHelmHorizontalCommandSignal>();
            _verticalSignal = Signals.Get<SetHelmVerticalCommandSignal>();

            if (joystick == null)
            {
                Debug.LogError($"[OnscreenJoystickSteeringInput] No joystick assigned on {gameObject.name}", this);
                enabled = false;
                // Returning here leaves _inputSource null; the base class turns a null source into
                // 0 input.
                return;
            }

            _inputSource = new JoystickSteeringInputSource(joystick);
        }
    }
}
