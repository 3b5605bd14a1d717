namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the WebView module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IWebViewModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the url and help text from the config.
        /// </summary>
        void Init(WebViewModuleSettings settings);
    }
}
