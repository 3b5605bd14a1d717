/*
 * Maps a value within the slider's range to a 0–1 fill amount on an image; with a range of 0–10, a
 * value of 2.5 gives 0.25.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class SliderFillAmountIntermediary : MonoBehaviour
    {
        [SerializeField]
        private Slider slider;

        [SerializeField]
        private Image image;

        public void UpdateFillAmount(float value)
        {
            image.fillAmount = Mathf.Lerp(0f, 1f, Mathf.InverseLerp(slider.minValue, slider.maxValue, value));
        }
    }
}
