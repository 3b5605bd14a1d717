namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Hyperdrive module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IHyperdriveModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the hyperdrive labels as they stand in the config.
        /// </summary>
        void Init(HyperdriveModuleSettings settings);
    }
}
