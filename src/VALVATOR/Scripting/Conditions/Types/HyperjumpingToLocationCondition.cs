/*
 * True when the reported hyperjump destination equals the required LocationId, ignoring case.
 */
using System;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class HyperjumpingToLocationCondition : ConditionBase
    {
        private readonly string _locationId;

        public HyperjumpingToLocationCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            _locationId = (string)json["LocationId"];
            // A missing or blank LocationId throws, which ConditionRegistry turns into a false
            // condition.
            if (string.IsNullOrWhiteSpace(_locationId))
            {
                throw new ArgumentException("LocationId is required.", nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            var jumpingTo = string.Empty;
            // An empty or whitespace destination, including no reply during Dispatch, yields
            // false.
            Signals.Get<RequestJumpingToStarMapLocationSignal>().Dispatch(value => jumpingTo = value);

            return UniTask.FromResult(
                !string.IsNullOrWhiteSpace(jumpingTo) &&
                jumpingTo.Equals(_locationId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
