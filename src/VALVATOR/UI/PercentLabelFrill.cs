/*
 * Shows a made-up, slowly wandering percentage. Every updateInterval seconds it moves the Perlin
 * noise sample forward by step and maps the result into minPercent..maxPercent. It then writes the
 * formatted value, plus any suffix, to the label.
 */
using System.Text;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI
{
    public class PercentLabelFrill : MonoBehaviour
    {
        [SerializeField] private string suffix = "";
        [SerializeField] private float minPercent = 60;
        [SerializeField] private float maxPercent = 100;
        [SerializeField] private string stringFormat = "N0";
        [SerializeField] private float updateInterval = 1f;
        [SerializeField] private float step = 0.1f;

        [Header("References")]
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] [EditorAttributes.ReadOnly] private float value = 100f;

        private float _startSeed;
        /// <summary>
        /// Starting far in the past makes the first Update write a value straight away.
        /// </summary>
        private float _lastUpdateTime = -1000;
        private float _totalSteps;

        private readonly StringBuilder _stringBuilder = new StringBuilder(10);

        private void Start()
        {
            // A random seed keeps several instances from showing the same sequence.
            _startSeed = Random.Range(0f, 100f);
        }

        private void Update()
        {
            if (Time.time - _lastUpdateTime < updateInterval) return;

            _lastUpdateTime = Time.time;
            UpdatePercent();
        }

        private void UpdatePercent()
        {
            _totalSteps += step;
            // Example: with min 60 and max 100, a noise value of 0.5 gives 60 + 40 × 0.5 = 80.
            float ratio = Mathf.PerlinNoise(_startSeed + _totalSteps, _startSeed);
            float addPercent = (maxPercent - minPercent) * ratio;
            value = minPercent + addPercent;
            
            if (suffix.Length > 0)
            {
                _stringBuilder.Length = 0;
                _stringBuilder.Append(value.ToString(stringFormat));
                _stringBuilder.Append(suffix);
                label.text = _stringBuilder.ToString();
            }
            else
            {
                label.text = value.ToString(stringFormat);
            }
        }

    }
}
