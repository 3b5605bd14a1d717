using System;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// True when the previously-visited star map location's id matches:
    /// <code>
    /// {
    ///     "$type": "PreviousStarMapLocation",
    ///     "LocationId": "sol"
    /// }
    /// </code>
    /// Routing is via <see cref="RequestPreviousStarMapLocationSignal"/>;
    /// the result is returned as an already completed
    /// <see cref="UniTask{TResult}"/>. Comparison is case-insensitive
    /// ordinal.
    /// </summary>
    public sealed class PreviousStarMapLocationCondition : ConditionBase
    {
        private readonly string _locationId;

        public PreviousStarMapLocationCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // A missing, empty or whitespace-only LocationId throws at load time.
            _locationId = (string)json["LocationId"];
            if (string.IsNullOrWhiteSpace(_locationId))
            {
                throw new ArgumentException(
                    "LocationId is required.",
                    nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            // Stays empty unless a responder invokes the callback before Dispatch returns. An
            // empty value never matches.
            string previousLocation = string.Empty;
            Signals.Get<RequestPreviousStarMapLocationSignal>().Dispatch(value =>
            {
                previousLocation = value;
            });

            // Case-insensitive, so a reported "SOL" matches a configured "sol". A blank previous
            // location is always false.
            return UniTask.FromResult(
                !string.IsNullOrWhiteSpace(previousLocation)
                && previousLocation.Equals(_locationId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
