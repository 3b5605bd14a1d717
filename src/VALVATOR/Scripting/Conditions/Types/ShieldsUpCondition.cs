using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// True when the player ship's shields are up:
    /// <code>
    /// { "$type": "ShieldsUp" }
    /// </code>
    /// Routing is via <see cref="RequestShieldsUpSignal"/>; the result is
    /// returned as an already completed <see cref="UniTask{TResult}"/>.
    /// </summary>
    public sealed class ShieldsUpCondition : ConditionBase
    {
        /// <summary>
        /// json is not read, because this condition has no fields.
        /// </summary>
        public ShieldsUpCondition(JObject json)
        {
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            // Defaults to false, so shields read as down when no responder answers during
            // Dispatch.
            bool shieldsUp = false;
            Signals.Get<RequestShieldsUpSignal>().Dispatch(value =>
            {
                shieldsUp = value;
            });

            return UniTask.FromResult(shieldsUp);
        }
    }
}
