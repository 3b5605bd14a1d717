using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace VALVATOR.Motion
{
    /// <summary>
    /// Steering from the Unity Input Manager axes. Both axes read zero while a TMP input field has
    /// focus, so typed keys do not steer.
    /// </summary>
    public class KeyboardSteeringInputSource : ISteeringInputSource
    {
        public float GetHorizontal()
        {
            // Ignore steering when typing in a field
            if (IsTMPInputFieldActive())
                return 0f;

            // GetAxis is smoothed and lies in -1..1.
            return Input.GetAxis("Horizontal"); // Default steering
        }

        public float GetVertical()
        {
            // Ignore steering when typing in a field
            if (IsTMPInputFieldActive())
                return 0f;
            
			return Input.GetAxis("Vertical"); // Default steering
		}

		/// <summary>
		/// Only TMP_InputField is detected. Other focused UI, such as a legacy InputField, does not
		/// block steering.
		/// </summary>
		private bool IsTMPInputFieldActive()
        {
            if (EventSystem.current == null)
                return false;

            var selectedObject = EventSystem.current.currentSelectedGameObject;
            if (selectedObject == null)
                return false;

            // Check if this is a TMP input field
            if (selectedObject.TryGetComponent<TMP_InputField>(out var _))
                return true;

            return false;
        }
    }
}
