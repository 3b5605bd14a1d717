/*
 * Compares the number of logged-in crew stations against the threshold, without an id field.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class CrewStationLoggedInCountCondition : ComparisonConditionBase<int>
    {
        public CrewStationLoggedInCountCondition(JObject json)
            : base(json, "an integer")
        {
        }

        protected override bool TryGetCurrentValue(out int currentValue)
        {
            var crewStationsLoggedIn = 0;
            Signals.Get<RequestCrewStationLoggedInCountSignal>().Dispatch(value => crewStationsLoggedIn = value);
            
            currentValue = crewStationsLoggedIn;
            // Never reports a missing value; without a reply the count compares as 0.
            return true;
        }
    }
}
