/*
 * Binds a toggle to a PlayerPrefs integer for the crew-station menu button, where 1 means allowed
 * and is the default. The saved value is applied before the change listener is attached, so
 * loading does not write back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
    public class CrewStationsSettingsUi : MonoBehaviour
    {
        [SerializeField] private Toggle allowMenuToggle;

        private void Awake()
        {
            allowMenuToggle.isOn = PlayerPrefs.GetInt("Allow Menu Button on Crew Stations", 1) == 1;
            allowMenuToggle.onValueChanged.AddListener(OnAllowMenuToggleChanged);
        }
        
        private void OnDestroy()
        {
            allowMenuToggle.onValueChanged.RemoveListener(OnAllowMenuToggleChanged);
        }

        private static void OnAllowMenuToggleChanged(bool value)
        {
            PlayerPrefs.SetInt("Allow Menu Button on Crew Stations", value ? 1 : 0);
        }
    }
}
