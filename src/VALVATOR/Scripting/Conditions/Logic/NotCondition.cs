/*
 * Builds a NOT node from the single child object under Condition, deserialized one nesting level
 * deeper through ConditionRegistry, and evaluates it by awaiting the child and inverting its
 * result.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Logic
{
    /// <summary>
    /// Composite condition that returns true when its single child evaluates
    /// to false.
    /// </summary>
    public sealed class NotCondition : ConditionBase
    {
        private readonly ConditionBase _child;

        public NotCondition(JObject json, int depth)
        {
            // An array or missing value here yields null, and the constructor throws.
            JObject childJson = json?["Condition"] as JObject;
            if (childJson == null)
            {
                throw new ArgumentException("'Not' requires a Condition object.", nameof(json));
            }

            _child = ConditionRegistry.Deserialize(childJson, depth + 1);
        }

        public override async UniTask<bool> Evaluate(ConditionContext context)
        {
            return !await _child.Evaluate(context);
        }
    }
}
