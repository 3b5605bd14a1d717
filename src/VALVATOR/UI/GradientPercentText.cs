/*
 * Shows a number as percentage text and colours it from a gradient. SetPercent clamps negatives to
 * zero and optionally scales a 0–1 fraction by 100. It then writes the formatted number with its
 * suffix, samples the gradient at value/100, and passes that colour to onColorChanged.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class GradientPercentText : MonoBehaviour
    {
        [SerializeField] private string suffix = "%";
        [SerializeField] private string stringFormat = "N0";
        [SerializeField] private bool multiplyBy100 = true;
        [SerializeField] private Gradient gradient;

        private TextMeshProUGUI _myText;

        public UnityEvent<Color> onColorChanged;

        private readonly StringBuilder _stringBuilder = new StringBuilder(10);

        private void Awake()
        {
            _myText = GetComponent<TextMeshProUGUI>();
        }

        public void SetPercent(float newPercent)
        {
            // Lets SetPercent work before Awake has run, for example on an object that has never
            // been active, by fetching the text component on demand.
            if (_myText == null) Awake();

            if (newPercent < 0)
                newPercent = 0;

            if (multiplyBy100)
                newPercent *= 100;

            // An infinite input, for example from 1/0, is shown as 100 instead of being formatted
            // as infinity.
            if (float.IsPositiveInfinity(newPercent))
                newPercent = 100;

            if (suffix.Length > 0)
            {
                // Reuses one StringBuilder, cleared by setting Length to 0, to join the number and
                // the suffix.
                _stringBuilder.Length = 0;
                _stringBuilder.Append(newPercent.ToString(stringFormat));
                _stringBuilder.Append(suffix);
                _myText.text = _stringBuilder.ToString();
            }
            else
            {
                _myText.text = newPercent.ToString(stringFormat);
            }

            // Example: 0.25 with multiplyBy100 becomes 25, so the gradient is sampled at 0.25. A
            // value above 100 samples past 1.
            Color color = gradient.Evaluate(newPercent * 0.01f);
            _myText.color = color;
            onColorChanged?.Invoke(color);
        }

        public void SetPercent(int newPercent)
        {
            SetPercent((float)newPercent);
        }

        public void SetGradient(Gradient newGradient)
        {
            gradient = newGradient;
        }
    }
}
