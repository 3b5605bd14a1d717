/*
 * Condition that always evaluates to false, returned by ConditionRegistry for any input it cannot
 * use.
 */
using Cysharp.Threading.Tasks;

namespace VALVATOR.Scripting.Conditions
{
    public sealed class PermanentFalseCondition : ConditionBase
    {
        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            return UniTask.FromResult(false);
        }
    }
}
