/*
 * Abstract base for conditions that evaluate asynchronously to true or false, with a helper that
 * logs an error and yields false.
 */
using Cysharp.Threading.Tasks;

namespace VALVATOR.Scripting.Conditions
{
    public abstract class ConditionBase
    {
        public abstract UniTask<bool> Evaluate(ConditionContext context);

        /// <summary>
        /// Appends the exception text only when one is given.
        /// </summary>
        protected static bool Fail(string message, System.Exception exception = null)
        {
            UnityEngine.Debug.LogError($"[Condition] {message}" + (exception == null ? string.Empty : $": {exception}"));
            return false;
        }
    }
}
