/*
 * Binds three toggles to PlayerPrefs integers. The two camera-shake settings store 1 for allowed
 * and default to 1. The viewscreen camera key is inverted: stored 0, which is also its default,
 * turns the first-person toggle on. Stored values are applied before the listeners are attached,
 * so loading never writes back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
    public class GraphicsSettingsUi : MonoBehaviour
    {
        [SerializeField] private Toggle cameraShakeViewscreenToggle;
        [SerializeField] private Toggle cameraShakeCrewStationToggle;
        [SerializeField] private Toggle viewscreenFirstPersonCameraToggle;
        
        private void Awake()
        {
            cameraShakeViewscreenToggle.isOn = PlayerPrefs.GetInt("Allow Camera Shake On Viewscreen", 1) == 1;
            cameraShakeCrewStationToggle.isOn = PlayerPrefs.GetInt("Allow Camera Shake On Crew Stations", 1) == 1;
            // Any stored value other than 0 shows the toggle off.
            viewscreenFirstPersonCameraToggle.isOn = PlayerPrefs.GetInt("ViewscreenCameraPosition", 0) == 0;

            cameraShakeViewscreenToggle.onValueChanged.AddListener(OnCameraShakeViewscreenToggleChanged);
            cameraShakeCrewStationToggle.onValueChanged.AddListener(OnCameraShakeCrewStationToggleChanged);
            viewscreenFirstPersonCameraToggle.onValueChanged.AddListener(OnViewscreenFirstPersonCameraToggleChanged);
        }

        private void OnDestroy()
        {
            cameraShakeViewscreenToggle.onValueChanged.RemoveListener(OnCameraShakeViewscreenToggleChanged);
            cameraShakeCrewStationToggle.onValueChanged.RemoveListener(OnCameraShakeCrewStationToggleChanged);
            viewscreenFirstPersonCameraToggle.onValueChanged.RemoveListener(OnViewscreenFirstPersonCameraToggleChanged);
        }

        private static void OnCameraShakeViewscreenToggleChanged(bool value)
        {
            PlayerPrefs.SetInt("Allow Camera Shake On Viewscreen", value ? 1 : 0);
        }

        private static void OnCameraShakeCrewStationToggleChanged(bool value)
        {
            PlayerPrefs.SetInt("Allow Camera Shake On Crew Stations", value ? 1 : 0);
        }        
        
        private static void OnViewscreenFirstPersonCameraToggleChanged(bool value)
        {
            // Toggle on writes 0 and off writes 1, matching the inverted read in Awake.
            PlayerPrefs.SetInt("ViewscreenCameraPosition", value ? 0 : 1);
        }
    }
}
