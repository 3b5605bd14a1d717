/*
 * Keeps an integer cue value, a text field and a slider in step: slider moves and finished text
 * edits each write the value into the cue's data under its key, then update the other control
 * without raising its event again. Populate sets the slider range and initial display, and
 * listeners are attached only while the component is enabled.
 */
using VALVATOR.Scripting;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for entering an integer value within a Cue.
    /// Instantiate this prefab whenever it is necessary to enter an int with control of the value via a slider.
    /// </summary>
    public class CuePropertyUiIntSliderEntry : CuePropertyUiBase
    {
        [SerializeField]
        private TMP_InputField inputField;

        [SerializeField]
        private Slider slider;

        private void OnEnable()
        {
            inputField.onEndEdit.AddListener(OnEndEdit);
            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }

        private void OnDisable()
        {
            inputField.onEndEdit.RemoveListener(OnEndEdit);
            slider.onValueChanged.RemoveListener(OnSliderValueChanged);
        }

        private void OnSliderValueChanged(float value)
        {
            // Rounding to two decimals and then casting truncates toward zero, so 3.996 becomes 4
            // but 3.7 becomes 3.
            var roundedValue = (int)(Mathf.Round(value * 100f) / 100f);

            Cue.Data[Key] = roundedValue;
            inputField.SetTextWithoutNotify(roundedValue.ToString("N0", CultureInfo.CurrentCulture));
        }

        private void OnEndEdit(string value)
        {
            // The current culture is tried first, then the invariant culture; text that neither
            // accepts leaves the cue and slider unchanged.
            if (!int.TryParse(value, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var intValue))
            {
                if (!int.TryParse(value, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out intValue))
                {
                    return;
                }
            }

            // Out-of-range entries are clamped to the slider range, so typing 500 with a maximum
            // of 100 stores 100.
            intValue = (int)Mathf.Clamp(intValue, slider.minValue, slider.maxValue);
            inputField.SetTextWithoutNotify(intValue.ToString("N0", CultureInfo.CurrentCulture));
            Cue.Data[Key] = intValue;
            slider.SetValueWithoutNotify(intValue);
        }

        internal void Populate(global::VALVATOR.Scripting.Cue cue, string key, int? value, int min, int max)
        {
            base.Populate(cue, key, value);

            // Taking the min and max lets callers pass the bounds in either order.
            slider.minValue = Mathf.Min(min, max);
            slider.maxValue = Mathf.Max(min, max);

            // With no value, the text and slider keep whatever they already show.
            if (value == null)
            {
                return;
            }

            var floatValue = Mathf.Clamp(value.Value, slider.minValue, slider.maxValue);

            inputField.SetTextWithoutNotify(floatValue.ToString("N0", CultureInfo.CurrentCulture));
            slider.SetValueWithoutNotify(floatValue);
        }
    }
}
