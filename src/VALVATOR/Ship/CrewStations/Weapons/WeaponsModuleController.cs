/*
 * Passes weapons module settings to two UI components, the ammo display and the fire button.
 * Settings come from the base controller through GetSettings, or from a new WeaponsModuleSettings
 * when none are supplied. ApplySettings initializes each UI that implements the consumer
 * interface.
 */
namespace VALVATOR.Ship.CrewStations.Weapons
{
    using VALVATOR.Config.CrewStations;
    using VALVATOR.Networking;
    using VALVATOR.Utilities;
    using UnityEngine;

    public class WeaponsModuleController : CrewStationModuleController
    {
        [SerializeField] private MonoBehaviour ammoUi;
        [SerializeField] private MonoBehaviour fireButtonUi;
        
        WeaponsModuleSettings _settings;
        protected override void OnSettingsLoaded()
        {
            base.OnSettingsLoaded();

            _settings = GetSettings<WeaponsModuleSettings>();
            if (_settings is not null)
            {
                ApplySettings(_settings);
            }
            else
            {
                // A null result from GetSettings is only logged; neither UI gets an Init call.
                Debug.LogError($"[{nameof(WeaponsModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(WeaponsModuleSettings)}.");
            }
        }

        protected override void OnDefaultSettings()
        {
            base.OnDefaultSettings();

            // No settings? Default Settings
            _settings = new WeaponsModuleSettings();
            ApplySettings(_settings);
        }

        private void ApplySettings(WeaponsModuleSettings settings)
        {
            // AmmoUi
            if (ammoUi is IWeaponsModuleSettingsConsumer ammoUiConsumer)
            {
                ammoUiConsumer.Init(settings);
            }
            else if (ammoUi != null)
            {
                Debug.LogError($"[{nameof(WeaponsModuleController)}] ammoUi ({ammoUi.GetType().Name}) does not implement IWeaponsModuleSettingsConsumer interface.");
            }

            // FireButtonUi
            if (fireButtonUi is IWeaponsModuleSettingsConsumer fireButtonConsumer)
            {
                fireButtonConsumer.Init(settings);
            }
            else if (fireButtonUi != null)
            {
                Debug.LogError($"[{nameof(WeaponsModuleController)}] fireButtonUi ({fireButtonUi.GetType().Name}) does not implement IWeaponsModuleSettingsConsumer interface.");
            }
        }
    }
}
