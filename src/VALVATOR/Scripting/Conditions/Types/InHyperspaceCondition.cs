/*
 * True whenever any hyperjump destination is reported, using the same signal as
 * HyperjumpingToLocationCondition.
 */
using System;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class InHyperspaceCondition : ConditionBase
    {
        /// <summary>
        /// Reads no fields; the JSON is only checked for null.
        /// </summary>
        public InHyperspaceCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            var jumpingTo = string.Empty;
            Signals.Get<RequestJumpingToStarMapLocationSignal>().Dispatch(value => jumpingTo = value);

            // Any non-blank destination counts; empty, whitespace or no reply means false.
            return UniTask.FromResult(!string.IsNullOrWhiteSpace(jumpingTo));
        }
    }
}
