/*
 * Shows one target subsystem's health on a slider and swaps between a percent label and an offline
 * label, making its own game object visible whenever it is populated.
 */
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Sensors
{
    public class DeepScannedSystemSlider : MonoBehaviour
    {
        [SerializeField] private LabeledPercentSlider slider;
        [SerializeField] private GameObject percentLabel;
        [SerializeField] private GameObject offlineLabel;
        
        
        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }
        
        public void Populate(float percent)
        {
            slider.Slider.value = percent;
            
            // Values below 0.2 count as offline, so 0.15 shows the offline label, while exactly
            // 0.2 shows the percent label.
            var offline = percent < 0.2f;
            offlineLabel.SetActive(offline);
            percentLabel.SetActive(!offline);
            
            SetVisible(true);
        }
    }
}
