/*
 * Passes repairs module settings to the UI component in repairsUi. Settings come either from the
 * base controller's loaded data through GetSettings or from a new RepairsModuleSettings with its
 * defaults. In both cases they reach the UI through ApplySettings.
 */
namespace VALVATOR.Ship.CrewStations.Repairs
{
    using VALVATOR.Config.CrewStations;
    using VALVATOR.Networking;
    using VALVATOR.Utilities;
    using UnityEngine;

    public class RepairsModuleController : CrewStationModuleController
    {
        [SerializeField] private MonoBehaviour repairsUi;

        RepairsModuleSettings _settings;
        protected override void OnSettingsLoaded()
        {
            base.OnSettingsLoaded();

            _settings = GetSettings<RepairsModuleSettings>();
            if (_settings is not null)
            {
                ApplySettings(_settings);
            }
            else
            {
                // When GetSettings returns null, only an error is logged; the UI is not
                // initialized with defaults.
                Debug.LogError($"[{nameof(RepairsModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(RepairsModuleSettings)}.");
            }
        }

        protected override void OnDefaultSettings()
        {
            base.OnDefaultSettings();

            // No settings? Default Settings
            _settings = new RepairsModuleSettings();
            ApplySettings(_settings);
        }

        private void ApplySettings(RepairsModuleSettings settings)
        {
            if (repairsUi is IRepairsModuleSettingsConsumer consumer)
            {
                consumer.Init(settings);
            }
            else if (repairsUi != null)
            {
                Debug.LogError($"[{nameof(RepairsModuleController)}] repairsUi ({repairsUi.GetType().Name}) does not implement IRepairsModuleSettingsConsumer interface.");
            }
        }
    }
}
