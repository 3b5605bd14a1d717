/*
 * Compares an inventory item's quantity, looked up by the required ItemId, against the threshold.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class InventoryCondition : ComparisonConditionBase<int>
    {
        public InventoryCondition(JObject json)
            : base(json, "ItemId", "an integer")
        {
        }

        protected override bool TryGetCurrentValue(out int currentValue)
        {
            var found = false;
            var secondsRemaining = 0;
            
            // An item not reported as found, or no reply during Dispatch, makes the condition
            // false instead of comparing 0.
            Signals.Get<RequestInventoryItemQuantitySignal>().Dispatch(Id, (valueFound, value) =>
            {
                found = valueFound;
                secondsRemaining = value;
            });

            currentValue = secondsRemaining;
            return found;
        }
    }
}
