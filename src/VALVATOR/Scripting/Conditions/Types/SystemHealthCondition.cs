using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Compares the current health of the system identified by the configured
    /// system id. Resolution is routed through <see cref="RequestSystemHealthSignal"/>.
    /// Returns not-ready when the responder reports the system as not found.
    /// </summary>
    public sealed class SystemHealthCondition : ComparisonConditionBase<float>
    {
        public SystemHealthCondition(JObject json)
            : base(json, idFieldName: "SystemId", expectedTypeDescription: "a number")
        {
        }

        protected override bool TryGetCurrentValue(out float currentValue)
        {
            bool found = false;
            float health = 0f;
            // The request is keyed by Id. The responder reports found and value together in one
            // callback.
            Signals.Get<RequestSystemHealthSignal>().Dispatch(Id, (valueFound, value) =>
            {
                found = valueFound;
                health = value;
            });

            currentValue = health;
            // When not found, this reports not-ready rather than offering the default 0 as a
            // reading.
            return found;
        }
    }
}
