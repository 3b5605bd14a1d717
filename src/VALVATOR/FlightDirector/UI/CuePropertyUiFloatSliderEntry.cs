/*
 * Edits a float cue entry through a slider and a text field that are kept in step. Slider moves
 * are rounded to two decimals; typed text is parsed, clamped to the slider range, and written back
 * to both controls. Both paths store the result in Cue.Data[Key] and update the other control
 * without notify, so neither control triggers the other.
 */
using VALVATOR.Scripting;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for entering a float value within a Cue.
    /// Instantiate this prefab whenever it is necessary to enter a float with a 2-place decimal value.
    /// </summary>
    public class CuePropertyUiFloatSliderEntry : CuePropertyUiBase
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
            // Rounds to two decimals, so 0.456 becomes round(45.6) / 100 = 0.46.
            var roundedValue = Mathf.Round(value * 100f) / 100f;

            Cue.Data[Key] = roundedValue;
            inputField.SetTextWithoutNotify(roundedValue.ToString("F2", CultureInfo.CurrentCulture));
        }

        private void OnEndEdit(string value)
        {
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var floatValue))
            {
                if (!float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out floatValue))
                {
                    return;
                }
            }

            // Out-of-range text is clamped rather than rejected, so typing 150 on a 0..100 slider
            // stores 100.
            floatValue = Mathf.Clamp(floatValue, slider.minValue, slider.maxValue);
            inputField.SetTextWithoutNotify(floatValue.ToString("F2", CultureInfo.CurrentCulture));
            Cue.Data[Key] = floatValue;
            slider.SetValueWithoutNotify(floatValue);
        }

        internal void Populate(global::VALVATOR.Scripting.Cue cue, string key, float? value, float min, float max)
        {
            base.Populate(cue, key, value);

            // Min and Max let callers pass the bounds in either order; (10, 0) still gives a 0..10
            // range.
            slider.minValue = Mathf.Min(min, max);
            slider.maxValue = Mathf.Max(min, max);

            if (value == null)
            {
                return;
            }

            // The range is set even when the value is null; a null value only skips filling the
            // controls.
            var floatValue = Mathf.Clamp(value.Value, slider.minValue, slider.maxValue);

            inputField.SetTextWithoutNotify(floatValue.ToString("F2", CultureInfo.CurrentCulture));
            slider.SetValueWithoutNotify(floatValue);
        }
    }
}
