/*
 * Adapts an on-screen joystick to the steering input interface, reading its current X and Y as the
 * horizontal and vertical values, with 0 returned when no joystick is held.
 */
using Template.UI;
using UnityEngine;

namespace VALVATOR.Motion
{
    public class JoystickSteeringInputSource : ISteeringInputSource
    {
        private readonly OnscreenJoystick _joystick;

        public JoystickSteeringInputSource(OnscreenJoystick joystick)
        {
            _joystick = joystick;
        }

        public float GetHorizontal()
        {
            return _joystick != null ? _joystick.Input.x : 0f;
        }

        public float GetVertical()
        {
            return _joystick != null ? _joystick.Input.y : 0f;
        }
    }
}
