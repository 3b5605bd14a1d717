/*
 * Passes web view module settings to the UI component in webViewUi. When loaded settings are
 * reported they are read through GetSettings, and when none are supplied a default
 * WebViewModuleSettings is built. ApplySettings gives them to the UI.
 */
namespace VALVATOR.Ship.CrewStations.WebView
{
    using VALVATOR.Config.CrewStations;
    using VALVATOR.Networking;
    using VALVATOR.Utilities;
    using UnityEngine;

    public class WebViewModuleController : CrewStationModuleController
    {
        [SerializeField] private MonoBehaviour webViewUi;

        WebViewModuleSettings _settings;
        protected override void OnSettingsLoaded()
        {
            base.OnSettingsLoaded();

            _settings = GetSettings<WebViewModuleSettings>();
            if (_settings is not null)
            {
                ApplySettings(_settings);
            }
            else
            {
                // A null result from GetSettings is logged without falling back to defaults, so
                // the UI stays uninitialized.
                Debug.LogError($"[{nameof(WebViewModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(WebViewModuleSettings)}.");
            }
        }

        protected override void OnDefaultSettings()
        {
            base.OnDefaultSettings();

            // No settings? Default Settings
            _settings = new WebViewModuleSettings();
            ApplySettings(_settings);
        }

        private void ApplySettings(WebViewModuleSettings settings)
        {
            if (webViewUi is IWebViewModuleSettingsConsumer consumer)
            {
                consumer.Init(settings);
            }
            else if (webViewUi != null)
            {
                Debug.LogError($"[{nameof(WebViewModuleController)}] webViewUi ({webViewUi.GetType().Name}) does not implement IWebViewModuleSettingsConsumer interface.");
            }
        }
    }
}
