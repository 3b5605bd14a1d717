namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the ControlCenter module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IControlCenterModuleSettingsConsumer
    {
        /// <summary>
        /// Unlike the other module consumers, this one also receives the station name.
        /// </summary>
        void Init(ControlCenterModuleSettings settings, string stationName);
    }
}
