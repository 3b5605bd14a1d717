/*
 * Passes synthesis lab module settings to the UI component in synthesisLabUi. Loaded settings are
 * read through GetSettings; if none are supplied, a default-constructed SynthesisLabModuleSettings
 * is used. ApplySettings then calls Init on the UI when it implements the consumer interface.
 */
namespace VALVATOR.Ship.CrewStations.SynthesisLab
{
    using VALVATOR.Config.CrewStations;
    using VALVATOR.Networking;
    using VALVATOR.Utilities;
    using UnityEngine;

    public class SynthesisLabModuleController : CrewStationModuleController
    {
        [SerializeField] private MonoBehaviour synthesisLabUi;

        SynthesisLabModuleSettings _settings;
        protected override void OnSettingsLoaded()
        {
            base.OnSettingsLoaded();

            _settings = GetSettings<SynthesisLabModuleSettings>();
            if (_settings is not null)
            {
                ApplySettings(_settings);
            }
            else
            {
                // A null result from GetSettings stops here with an error; no fallback settings
                // are applied.
                Debug.LogError($"[{nameof(SynthesisLabModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(SynthesisLabModuleSettings)}.");
            }
        }

        protected override void OnDefaultSettings()
        {
            base.OnDefaultSettings();

            // No settings? Default Settings
            _settings = new SynthesisLabModuleSettings();
            ApplySettings(_settings);
        }

        private void ApplySettings(SynthesisLabModuleSettings settings)
        {
            if (synthesisLabUi is ISynthesisLabModuleSettingsConsumer consumer)
            {
                consumer.Init(settings);
            }
            else if (synthesisLabUi != null)
            {
                Debug.LogError($"[{nameof(SynthesisLabModuleController)}] synthesisLabUi ({synthesisLabUi.GetType().Name}) does not implement IControlCenterModuleSettingsConsumer interface.");
            }
        }
    }
}
