/*
 * Keeps a TMP text showing a slider's value, optionally rounded and scaled, between a prefix and a
 * suffix.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Template.Scripts.UI
{
    public class SliderValueText : MonoBehaviour
    {
        [SerializeField] private Slider slider;
        [SerializeField] private TMP_Text text;
        [SerializeField] private string format = "0.0";
        [SerializeField] private string prefix;
        [SerializeField] private string suffix;
        [SerializeField] private bool round;
        [SerializeField] private float multiplier = 1f;

        private void Start()
        {
            slider.onValueChanged.AddListener(UpdateText);
            // Fills the text immediately, because the listener only fires on later changes.
            UpdateText(slider.value);
        }

        private void UpdateText(float value)
        {
            if (round)
            {
                // Rounding happens before the multiplier: 0.6 with multiplier 10 gives 1 × 10,
                // shown as "10.0" with the default format.
                value = Mathf.RoundToInt(value);
            }

            value *= multiplier;

            text.text = prefix + value.ToString(format) + suffix;
        }
    }
}
