/*
 * A button that toggles a boolean and turns a lever to the on or off angle. A click flips the
 * state, animates the lever and raises OnSwitched. SetState changes the state from code without
 * raising the event. Lever turns go through PrimeTween when animated, or are set directly.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class FlipSwitch : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private RectTransform lever;
        [SerializeField] private float onAngle = 30f;
        [SerializeField] private float offAngle = -30f;
        [SerializeField] private float flipDuration = 0.15f;
        /// <summary>
        /// Serialized, so the starting position can be chosen in the editor.
        /// </summary>
        [SerializeField] private bool state;

        public event Action<bool> OnSwitched;

        private void Awake()
        {
            button.onClick.AddListener(OnButtonClicked);
        }

        private void OnDestroy()
        {
            button.onClick.RemoveListener(OnButtonClicked);
        }

        public bool GetState() => state;

        // Sets the switch from code; the user's own flips are what raise OnSwitched.
        public void SetState(bool newState, bool animate = true, bool instant = false)
        {
            state = newState;
            // instant overrides animate: the lever is animated only when animate is true and
            // instant is false.
            UpdateLever(animate && !instant);
        }

        private void OnButtonClicked()
        {
            state = !state;
            UpdateLever(true);
            OnSwitched?.Invoke(state);
        }

        private void UpdateLever(bool animate)
        {
            var endAngles = new Vector3(0f, 0f, state ? onAngle : offAngle);
            if (animate)
            {
                var startAngles = lever.localEulerAngles;
                // localEulerAngles reports 0–360, so the start is unwrapped to the nearest
                // equivalent. For example, with start 330 and end 30, DeltaAngle(30, 330) is -60,
                // so the start becomes -30 and the lever turns 60° instead of 300°.
                startAngles.z = endAngles.z + Mathf.DeltaAngle(endAngles.z, startAngles.z);
                Tween.LocalEulerAngles(lever, startAngles, endAngles, flipDuration);
            }
            else
            {
                lever.localEulerAngles = endAngles;
            }
        }
    }
}
