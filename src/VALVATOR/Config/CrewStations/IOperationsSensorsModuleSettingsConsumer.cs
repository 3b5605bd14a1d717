namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the OperationsSensors module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IOperationsSensorsModuleSettingsConsumer
    {
        /// <summary>
        /// Receives scan durations and the viewscreen highlight switch.
        /// </summary>
        void Init(OperationsSensorsModuleSettings settings);
    }
}
