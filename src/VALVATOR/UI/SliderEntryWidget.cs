/*
 * Edits one float through a slider and a text field that mirror each other. Input from either
 * control goes through NormalizeValue and is written to the other control without notify, so the
 * two never feed back into each other. Each input then starts a 200 ms debounce, and
 * OnValueChanged fires only after the input has been still for that long. Populate and
 * SetValueWithoutNotify set the value from code without OnValueChanged and raise only
 * onSetValueWithoutNotify. Listeners are attached while enabled, and any pending debounce is
 * cancelled on disable or destroy.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace VALVATOR.UI
{
    public class SliderEntryWidget : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI label;

        [SerializeField]
        private TMP_InputField inputField;

        [SerializeField]
        private Slider slider;

        [SerializeField]
        private string format = "F2";

        [SerializeField]
        private bool clampToSliderRange = true;

        private const int DebounceMs = 200;

        /// <summary>
        /// Token source for the pending debounce; null when nothing is waiting.
        /// </summary>
        private CancellationTokenSource _valueChangedCts;

        [SerializeField]
        [ReadOnly]
        private float value;

        public float Value => value;

        [Space(10f)]
        public UnityEvent<float> onSetValueWithoutNotify;

        public event Action<float> OnValueChanged;

        private void OnEnable()
        {
            inputField.onEndEdit.AddListener(OnEndEdit);
            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }

        private void OnDisable()
        {
            inputField.onEndEdit.RemoveListener(OnEndEdit);
            slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            CancelPendingValueChanged();
        }

        private void OnDestroy()
        {
            CancelPendingValueChanged();
        }

        public void Populate(string labelText, float min, float max, float newValue)
        {
            if (label != null)
            {
                label.SetText(labelText);
            }

            // The range is set before the value so that NormalizeValue clamps against the new
            // limits.
            slider.minValue = min;
            slider.maxValue = max;
            SetValueWithoutNotify(newValue);
        }

        public void SetLabel(string text)
        {
            if (label == null)
            {
                return;
            }

            label.SetText(text);
        }

        private void OnSliderValueChanged(float number)
        {
            value = NormalizeValue(number);
            inputField.SetTextWithoutNotify(value.ToString(format, CultureInfo.CurrentCulture));
            DebounceValueChanged(value);
        }

        private void OnEndEdit(string text)
        {
            // Text that parses in neither culture is ignored, and the value, slider and event stay
            // unchanged.
            if (!TryParseValue(text, out var result))
            {
                return;
            }

            value = NormalizeValue(result);
            inputField.SetTextWithoutNotify(value.ToString(format, CultureInfo.CurrentCulture));
            // Set without notify so that OnSliderValueChanged does not run and start a second
            // debounce.
            slider.SetValueWithoutNotify(value);
            DebounceValueChanged(value);
        }

        public void SetValueWithoutNotify(float newValue)
        {
            value = NormalizeValue(newValue);
            // Leaves the text alone while the user is typing in the field.
            if (!inputField.isFocused)
            {
                inputField.SetTextWithoutNotify(value.ToString(format, CultureInfo.CurrentCulture));
            }

            slider.SetValueWithoutNotify(value);
            onSetValueWithoutNotify?.Invoke(value);
        }

        /// <summary>
        /// Clamps when that option is on, then rounds to a whole number if the slider uses whole
        /// numbers, otherwise to two decimals: 3.14159 becomes round(314.159) / 100 = 3.14.
        /// </summary>
        private float NormalizeValue(float rawValue)
        {
            float value = rawValue;
            if (clampToSliderRange)
            {
                value = Mathf.Clamp(rawValue, slider.minValue, slider.maxValue);
            }

            if (slider.wholeNumbers)
            {
                return Mathf.Round(value);
            }

            return Mathf.Round(value * 100f) / 100f;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture with group separators
        /// allowed. For example, "1,234.5" fails under a culture that uses a comma as the decimal
        /// point and parses as 1234.5 on the second try.
        /// </summary>
        private static bool TryParseValue(string text, out float result)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
            }

            return true;
        }

        private void DebounceValueChanged(float valueToDebounce)
        {
            // Cancelling first makes every new input restart the 200 ms wait, so a drag raises a
            // single event carrying the last value.
            CancelPendingValueChanged();
            _valueChangedCts = new CancellationTokenSource();
            var token = _valueChangedCts.Token;
            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(DebounceMs, cancellationToken: token);
                    // Ensures the event handlers run on the main thread.
                    await UniTask.SwitchToMainThread();
                    OnValueChanged?.Invoke(valueToDebounce);
                }
                catch (OperationCanceledException)
                {
                    // ignored
                }
            });
        }

        /// <summary>
        /// Cancels, then disposes, with each step guarded. Clearing the field makes later calls
        /// return at once.
        /// </summary>
        private void CancelPendingValueChanged()
        {
            if (_valueChangedCts == null)
            {
                return;
            }

            try
            {
                _valueChangedCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignored
            }

            try
            {
                _valueChangedCts.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignored
            }

            _valueChangedCts = null;
        }
    }
}
