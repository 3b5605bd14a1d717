using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// True when the player ship is currently stealthed:
    /// <code>
    /// { "$type": "Stealthed" }
    /// </code>
    /// Routing is via <see cref="RequestStealthedSignal"/>; the result is
    /// returned as an already completed <see cref="UniTask{TResult}"/>.
    /// </summary>
    public sealed class StealthedCondition : ConditionBase
    {
        /// <summary>
        /// json is not read, because this condition has no fields.
        /// </summary>
        public StealthedCondition(JObject json)
        {
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            // Defaults to false, so the ship reads as not stealthed when no responder answers
            // during Dispatch.
            bool stealthed = false;
            Signals.Get<RequestStealthedSignal>().Dispatch(value =>
            {
                stealthed = value;
            });

            return UniTask.FromResult(stealthed);
        }
    }
}
