/*
 * Compares the number of connected crew stations against the threshold; no id field is needed.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class CrewStationConnectedCountCondition : ComparisonConditionBase<int>
    {
        public CrewStationConnectedCountCondition(JObject json)
            : base(json, "an integer")
        {
        }

        protected override bool TryGetCurrentValue(out int currentValue)
        {
            var crewStationsConnected = 0;
            Signals.Get<RequestCrewStationConnectedCountSignal>().Dispatch(value => crewStationsConnected = value);
            
            currentValue = crewStationsConnected;
            // Always reports a value, so with no signal reply the count compares as 0.
            return true;
        }
    }
}
