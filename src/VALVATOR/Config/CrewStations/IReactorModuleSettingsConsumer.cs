namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Reactor module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IReactorModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the Reactor settings, which carry no fields.
        /// </summary>
        void Init(ReactorModuleSettings settings);
    }
}
