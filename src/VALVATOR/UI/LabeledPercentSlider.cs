/*
 * Pairs a slider with a text label, exposes the slider to callers and sets the label text as
 * given.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class LabeledPercentSlider : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private Slider slider;

        public Slider Slider => slider;

        public void SetLabel(string text)
        {
            label.text = text;
        }
    }
}
