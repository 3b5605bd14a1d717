/*
 * Serializable switches that show the event HUD on the viewscreen and on the flight director, each
 * with its own event-type filter.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class ViewscreenConfig
    {
        public bool showEventHudOnViewscreen = true;
        public bool showEventHudOnFlightDirector = true;
        public EventHudFilterConfig eventTypesToShowOnViewscreenHud = new();
        public EventHudFilterConfig eventTypesToShowOnFlightDirectorHud = new();

        /// <summary>
        /// Replaces null filters with defaults, so code that reads the two filter fields needs no
        /// null checks.
        /// </summary>
        public void Validate()
        {
            eventTypesToShowOnViewscreenHud ??= new EventHudFilterConfig();
            eventTypesToShowOnFlightDirectorHud ??= new EventHudFilterConfig();
        }
    }
}
