/*
 * Compares a counter's value, looked up by the required CounterId, against the threshold.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class CounterCondition : ComparisonConditionBase<int>
    {
        public CounterCondition(JObject json)
            : base(json, "CounterId", "an integer")
        {
        }

        protected override bool TryGetCurrentValue(out int currentValue)
        {
            var found = false;
            var value = 0;

            // Relies on the listener calling back during Dispatch; with no reply, found stays
            // false and the condition fails.
            Signals.Get<RequestCounterValueSignal>().Dispatch(Id, (valueFound, callbackValue) =>
            {
                found = valueFound;
                value = callbackValue;
            });

            currentValue = value;
            return found;
        }
    }
}
