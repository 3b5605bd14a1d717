/*
 * Passes reactor module settings to a UI component assigned in the Inspector. When the base
 * controller reports loaded settings, they are read through GetSettings. When it reports none, a
 * default-constructed ReactorModuleSettings is used instead. Either way, ApplySettings hands the
 * result to the UI.
 */
namespace VALVATOR.Ship.CrewStations.Reactor
{
    using VALVATOR.Config.CrewStations;
    using VALVATOR.Networking;
    using VALVATOR.Utilities;
    using UnityEngine;

    public class ReactorModuleController : CrewStationModuleController
    {
        [SerializeField] private MonoBehaviour reactorUi;

        ReactorModuleSettings _settings;
        protected override void OnSettingsLoaded()
        {
            base.OnSettingsLoaded();

            _settings = GetSettings<ReactorModuleSettings>();
            if (_settings is not null)
            {
                ApplySettings(_settings);
            }
            else
            {
                // A null result from GetSettings is logged and no defaults are substituted, so the
                // UI gets no Init call in this case.
                Debug.LogError($"[{nameof(ReactorModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(ReactorModuleSettings)}.");
            }
        }

        protected override void OnDefaultSettings()
        {
            base.OnDefaultSettings();

            // No settings? Default Settings
            _settings = new ReactorModuleSettings();
            ApplySettings(_settings);
        }

        private void ApplySettings(ReactorModuleSettings settings)
        {
            if (reactorUi is IReactorModuleSettingsConsumer consumer)
            {
                consumer.Init(settings);
            }
            else if (reactorUi != null)
            {
                Debug.LogError($"[{nameof(ReactorModuleController)}] reactorUi ({reactorUi.GetType().Name}) does not implement IReactorModuleSettingsConsumer interface.");
            }
        }
    }
}
