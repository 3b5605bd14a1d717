/*
 * Serializable mission module settings with no fields; Validate does nothing.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class MissionModuleSettings
    {
        public void Validate()
        {
        }
    }
}
