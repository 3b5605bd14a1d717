namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// A UI of the Repairs module that takes the module's settings from the crew station's config.
    /// </summary>
    public interface IRepairsModuleSettingsConsumer
    {
        /// <summary>
        /// Receives gizmo labels, layout points and pathfinding values.
        /// </summary>
        void Init(RepairsModuleSettings settings);
    }
}
