namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Navigation module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface INavigationModuleSettingsConsumer
    {
        /// <summary>
        /// Receives steering type, allowed actions and their cooldowns.
        /// </summary>
        void Init(NavigationModuleSettings settings);
    }
}
