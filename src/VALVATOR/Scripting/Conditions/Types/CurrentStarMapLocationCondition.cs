/*
 * True when the reported current star map location equals the required LocationId, ignoring case.
 */
using System;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class CurrentStarMapLocationCondition : ConditionBase
    {
        private readonly string _locationId;

        public CurrentStarMapLocationCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // Blank ids are rejected here, so a blank reported location can never match.
            _locationId = (string)json["LocationId"];
            if (string.IsNullOrWhiteSpace(_locationId))
            {
                throw new ArgumentException("LocationId is required.", nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            var currentLocation = string.Empty;
            // Starts empty, so no reply during Dispatch means false.
            Signals.Get<RequestCurrentStarMapLocationSignal>().Dispatch(value => currentLocation = value);

            // Empty or whitespace reports fail first; "Alpha" reported matches a LocationId of
            // "ALPHA".
            return UniTask.FromResult(
                !string.IsNullOrWhiteSpace(currentLocation) &&
                currentLocation.Equals(_locationId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
