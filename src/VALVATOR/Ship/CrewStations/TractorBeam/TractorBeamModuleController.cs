/*
 * Loads tractor beam module settings from the base controller, or creates default ones when none
 * are supplied. The result is kept in _settings and passed to ApplySettings.
 */
namespace VALVATOR.Ship.CrewStations.TractorBeam
{
    using VALVATOR.Config.CrewStations;
    using VALVATOR.Utilities;
    using UnityEngine;

    public class TractorBeamModuleController : CrewStationModuleController
    {
        TractorBeamModuleSettings _settings;
        protected override void OnSettingsLoaded()
        {
            base.OnSettingsLoaded();

            _settings = GetSettings<TractorBeamModuleSettings>();
            if (_settings is not null)
            {
                ApplySettings(_settings);
            }
            else
            {
                // When GetSettings returns null, _settings stays null and ApplySettings is not
                // called.
                Debug.LogError($"[{nameof(TractorBeamModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(TractorBeamModuleSettings)}.");
            }
        }

        protected override void OnDefaultSettings()
        {
            base.OnDefaultSettings();

            // No settings? Default Settings
            _settings = new TractorBeamModuleSettings();
            ApplySettings(_settings);
        }

        private void ApplySettings(TractorBeamModuleSettings settings)
        {
        }

    }
}
