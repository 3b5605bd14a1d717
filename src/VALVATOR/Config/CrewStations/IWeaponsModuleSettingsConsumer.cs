namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Weapons module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IWeaponsModuleSettingsConsumer
    {
        /// <summary>
        /// Receives the launcher id from the crew station's config.
        /// </summary>
        void Init(WeaponsModuleSettings settings);
    }
}
