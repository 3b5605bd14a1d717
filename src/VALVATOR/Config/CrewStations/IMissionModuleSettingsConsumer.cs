namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Mission module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IMissionModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the Mission settings of the crew station's config.
        /// </summary>
        void Init(MissionModuleSettings settings);
    }
}
