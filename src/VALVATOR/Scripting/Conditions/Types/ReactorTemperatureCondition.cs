using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Compares the current reactor temperature against a numeric value via
    /// one of six operators:
    /// <code>
    /// {
    ///     "$type": "ReactorTemperature",
    ///     "Operator": "GreaterThanOrEqual",
    ///     "Value": 4000.0
    /// }
    /// </code>
    /// Routes through <see cref="RequestReactorTemperatureSignal"/>; the
    /// responder supplies the value through the dispatched callback.
    /// </summary>
    public sealed class ReactorTemperatureCondition : ComparisonConditionBase<float>
    {
        /// <summary>
        /// No id field is passed to the base, because this reading is not keyed by any id.
        /// </summary>
        public ReactorTemperatureCondition(JObject json)
            : base(json, expectedTypeDescription: "a number")
        {
        }

        protected override bool TryGetCurrentValue(out float currentValue)
        {
            // If no responder invokes the callback during Dispatch, 0 is compared as if it were a
            // real temperature.
            float temperature = 0f;
            Signals.Get<RequestReactorTemperatureSignal>().Dispatch(value =>
            {
                temperature = value;
            });

            currentValue = temperature;
            // Always ready, unlike the system and timer conditions, which can report not-found.
            return true;
        }
    }
}
