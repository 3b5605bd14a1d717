/*
 * Serializable weapons module settings holding only a launcher id.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class WeaponsModuleSettings
    {
        public string launcherId = "";
    }
}
