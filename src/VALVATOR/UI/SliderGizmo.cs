/*
 * Wraps a slider with a title and up to five increment labels. It exposes the snap component's
 * pointer-up event, which delivers the rounded whole-number value. PopulateUi uppercases the texts
 * and fills only as many labels as both arrays allow; any extra texts or labels are ignored.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class SliderGizmo : MonoBehaviour
    {
        public Slider Slider => slider;
        public UnityEvent<int> OnSliderValueChanged => snapToNearestInt.onPointerUpEvent;

        [SerializeField]
        private Slider slider;

        [SerializeField]
        private SliderSnapToNearestInt snapToNearestInt;

        [SerializeField]
        private TextMeshProUGUI title;

        [SerializeField]
        private TextMeshProUGUI[] incrementLabels = new TextMeshProUGUI[5];

        public string TitleText => title ? title.text : string.Empty;
        /// <summary>
        /// Rounds because the slider can hold a fraction until a pointer release snaps it.
        /// </summary>
        public int CurrentValue => Mathf.RoundToInt(slider.value);

        public void PopulateUi(string titleText, string[] incrementLabelText)
        {
            title.SetText(titleText.ToUpperInvariant());
            var minCount = Mathf.Min(incrementLabels.Length, incrementLabelText.Length);
            for (var i = 0; i < minCount; i++)
            {
                incrementLabels[i].SetText(incrementLabelText[i].ToUpperInvariant());
            }
        }

        /// <summary>
        /// An out-of-range index or a missing label gives an empty string instead of throwing.
        /// </summary>
        public string GetIncrementLabelText(int index)
        {
            if (index < 0 || index >= incrementLabels.Length)
            {
                return string.Empty;
            }

            var label = incrementLabels[index];
            return label ? label.text : string.Empty;
        }
    }
}
