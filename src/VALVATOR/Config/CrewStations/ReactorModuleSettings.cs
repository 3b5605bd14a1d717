/*
 * Serializable settings of the reactor module; it declares no fields.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class ReactorModuleSettings
    {
    }
}
