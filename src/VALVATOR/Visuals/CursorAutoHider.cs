/*
 * Hides the mouse cursor once the mouse has stayed still longer than cursorHideDelay seconds and
 * shows it again on any movement. SetAutoHideCursor switches the behaviour, and turning it off or
 * destroying the component makes the cursor visible again.
 */
using UnityEngine;

namespace VALVATOR.Visuals
{
    public class CursorAutoHider : MonoBehaviour
    {
        [SerializeField] private bool autoHideCursor = true;
        [SerializeField] private float cursorHideDelay = 3f;

        private float _lastMouseMovementTime;

        private void OnDestroy()
        {
            // Keeps the cursor from staying hidden after this component is gone.
            Cursor.visible = true;
        }

        private void Update()
        {
            // Check if the mouse has moved
            if (!autoHideCursor)
            {
                return;
            }

            // Any nonzero mouse axis counts as movement and restarts the timer.
            if (Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0)
            {
                _lastMouseMovementTime = Time.time;
                Cursor.visible = true;
            }
            else
            {
                // Check if the cursor should be hidden
                if (Time.time - _lastMouseMovementTime > cursorHideDelay)
                {
                    Cursor.visible = false;
                }
            }
        }

        public void SetAutoHideCursor(bool shouldAutoHide)
        {
            autoHideCursor = shouldAutoHide;
            if (!autoHideCursor)
                Cursor.visible = true;
        }
    }
}
