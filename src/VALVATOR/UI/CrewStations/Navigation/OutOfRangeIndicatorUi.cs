/*
 * Draws the reduced sensor range as a ring on an image. It writes the ratio of current to maximum
 * range into the _InnerRadius property of a per-instance copy of the image's material. Start
 * copies and checks the material once. LateUpdate then writes the ratio only when it changes, and
 * does nothing if setup failed.
 */
using VALVATOR.Ship.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class OutOfRangeIndicatorUi : MonoBehaviour
    {
        [SerializeField] private CrewSensorsSensorsBase navigationSensors;
        [SerializeField] private Image sensorRangeIndicator;
        
        private static readonly int InnerRadius = Shader.PropertyToID("_InnerRadius");
        
        private Material _sensorRangeIndicatorMaterial;
        private bool _isSensorRangeIndicatorInitialized;
        private float _prevInnerRadius;
     
        private void Start()
        {
            InitSensorRangeIndicator();
        }

        private void LateUpdate()
        {
            UpdateSensorRangeIndicator();
        }
        
        private void InitSensorRangeIndicator()
        {
            if (sensorRangeIndicator == null || navigationSensors == null)
            {
                Debug.LogError("[NavigationSensorScreenUi] Sensor range indicator or navigation sensors is null.");
                _isSensorRangeIndicatorInitialized = false;
                return;
            }

            // Copying the material keeps the per-frame SetFloat from changing the shared asset and
            // every other image that uses it.
            _sensorRangeIndicatorMaterial = Material.Instantiate(sensorRangeIndicator.material);
            sensorRangeIndicator.material = _sensorRangeIndicatorMaterial;
            
            // A material without _InnerRadius turns updates off instead of logging errors every
            // frame.
            if (_sensorRangeIndicatorMaterial == null || !_sensorRangeIndicatorMaterial.HasProperty(InnerRadius))
            {
                Debug.LogError("[NavigationSensorScreenUi] Sensor range indicator material is not configured correctly.");
                _isSensorRangeIndicatorInitialized = false;
                return;
            }

            _isSensorRangeIndicatorInitialized = true;
        }

        private void UpdateSensorRangeIndicator()
        {
            if (!_isSensorRangeIndicatorInitialized)
            {
                return;
            }
            
            // For example, a current range of 1500 out of 3000 gives 0.5.
            var innerRadius = navigationSensors.CurrentSensorRange / navigationSensors.MaxSensorRange;
            
            // An unchanged ratio skips both the material write and the enable toggle below.
            if (Mathf.Approximately(innerRadius, _prevInnerRadius))
            {
                // no change in inner radius
                return;
            }
            
            _sensorRangeIndicatorMaterial.SetFloat(InnerRadius, innerRadius);
            _prevInnerRadius = innerRadius;

            // Toggling the Image component's enabled state forces Unity to re-check the material's properties.
            sensorRangeIndicator.enabled = false;
            sensorRangeIndicator.enabled = true;
        }
    }
}
