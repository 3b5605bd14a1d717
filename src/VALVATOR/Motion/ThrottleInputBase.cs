/*
 * Keeps a throttle value in 0..1 that the keys can raise or lower. Every frame it dispatches that
 * value with the target Id, but only while keyboard throttle is turned on.
 */
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.Motion
{
    public abstract class ThrottleInputBase : MonoBehaviour
    {
        [SerializeField, Range(0f, 1f)] protected float helmThrottle;

        [Header("Keyboard Controls")]
        [SerializeField] protected bool useKeyboardForThrottle;
        [SerializeField] protected KeyCode increaseThrottleKey = KeyCode.Equals;
        [SerializeField] protected KeyCode decreaseThrottleKey = KeyCode.Minus;
        /// <summary>
        /// Units per second; at 2 the full 0 to 1 range takes half a second of holding a key.
        /// </summary>
        [SerializeField] protected float throttleIncrement = 2f;

        protected abstract ASignal<int, float> ThrottleSignal { get; }
        protected abstract int TargetObjectId { get; }
        protected abstract bool IsEnabled { get; }

        protected virtual void Update()
        {
            if (!IsEnabled)
                return;
            // Dispatch also sits behind this flag, so a throttle set through SetThrottle is sent
            // only while keyboard control is on.
            if (!useKeyboardForThrottle)
                return;

            // Increase wins when both keys are held, because the decrease check is in the else
            // branch.
            if (Input.GetKey(increaseThrottleKey))
            {
                ChangeThrottle(throttleIncrement * Time.deltaTime);
            }
            else if (Input.GetKey(decreaseThrottleKey))
            {
                ChangeThrottle(-throttleIncrement * Time.deltaTime);
            }

            ThrottleSignal.Dispatch(TargetObjectId, helmThrottle);
        }

        protected void SetThrottle(float newValue)
        {
            // Every path into the throttle goes through this clamp; e.g. 0.98 plus a 0.04 step
            // ends at 1, not 1.02.
            helmThrottle = Mathf.Clamp01(newValue);
        }

        private void ChangeThrottle(float delta)
        {
            SetThrottle(helmThrottle + delta);
        }
    }
}
