namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Defense module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IDefenseModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the Defense settings, which carry no fields.
        /// </summary>
        void Init(DefenseModuleSettings settings);
    }
}
