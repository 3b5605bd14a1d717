/*
 * Passes the user's slider moves to OnValueChanged subscribers, and lets code move the slider in
 * two ways. One hides the change only from those subscribers. The other hides it from every slider
 * listener.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    // Wraps a Slider so that values pushed in from the network do not echo back out as user changes.
    public class CycleProtectedSlider : MonoBehaviour
    {
        [SerializeField] private Slider slider;

        /// <summary>
        /// This is true only inside SafeSetValue; Unity's Slider raises onValueChanged
        /// synchronously from the value setter, so the flag is still set when the handler runs.
        /// </summary>
        private bool _settingValue;

        public Slider Slider => slider;

        public event Action<float> OnValueChanged;

        private void Awake()
        {
            if (slider == null)
            {
                slider = GetComponent<Slider>();
            }

            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }

        private void OnDestroy()
        {
            if (slider != null)
            {
                slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            }
        }

        public void SafeSetValue(float value)
        {
            _settingValue = true;
            slider.value = value;
            _settingValue = false;
        }

        /// <summary>
        /// Unlike SafeSetValue, this skips every onValueChanged listener on the slider, not only
        /// this wrapper's subscribers.
        /// </summary>
        public void SetValueWithoutNotify(float value)
        {
            slider.SetValueWithoutNotify(value);
        }

        private void OnSliderValueChanged(float value)
        {
            if (_settingValue)
            {
                return;
            }

            OnValueChanged?.Invoke(value);
        }
    }
}
