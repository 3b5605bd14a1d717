namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// How the navigation station steers: with the hardware helm, with the onscreen joystick, or not at all.
    /// </summary>
    public enum SteeringInputType
    {
        /// <summary>
        /// Onscreen is the first member, so a default value means onscreen steering.
        /// </summary>
        Onscreen,
        Hardware,
        Disabled
    }
}
