namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the SynthesisLab module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface ISynthesisLabModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the synthesis duration from the crew station's config.
        /// </summary>
        void Init(SynthesisLabModuleSettings settings);
    }
}
