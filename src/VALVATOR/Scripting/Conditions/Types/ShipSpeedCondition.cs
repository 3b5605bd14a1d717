using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Compares the current ship speed against a numeric value via one of
    /// six operators:
    /// <code>
    /// {
    ///     "$type": "ShipSpeed",
    ///     "Operator": "Equals",
    ///     "Value": 1.0
    /// }
    /// </code>
    /// Routes through <see cref="RequestShipSpeedSignal"/>; the responder
    /// supplies the value through the dispatched callback.
    /// </summary>
    public sealed class ShipSpeedCondition : ComparisonConditionBase<float>
    {
        /// <summary>
        /// No id field is passed to the base, because this reading is not keyed by any id.
        /// </summary>
        public ShipSpeedCondition(JObject json)
            : base(json, expectedTypeDescription: "a number")
        {
        }

        protected override bool TryGetCurrentValue(out float currentValue)
        {
            // If no responder invokes the callback during Dispatch, 0 is compared as if it were a
            // real speed.
            float currentSpeed = 0f;
            Signals.Get<RequestShipSpeedSignal>().Dispatch(value =>
            {
                currentSpeed = value;
            });

            currentValue = currentSpeed;
            // Always ready, so a speed of 0 is treated as a genuine value.
            return true;
        }
    }
}
