using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Compares the remaining seconds of a named timer:
    /// <code>
    /// {
    ///     "$type": "TimerSecondsRemaining",
    ///     "TimerId": "HomeThreeSubroutineTimer",
    ///     "Operator": "LessThanOrEqual",
    ///     "Value": 0
    /// }
    /// </code>
    /// Routes the read through <see cref="RequestTimerSecondsRemainingSignal"/>.
    /// Timers the responder reports as not found are treated as not-ready.
    /// </summary>
    public sealed class TimerCondition : ComparisonConditionBase<int>
    {
        public TimerCondition(JObject json)
            : base(json, idFieldName: "TimerId", expectedTypeDescription: "an integer")
        {
        }

        protected override bool TryGetCurrentValue(out int currentValue)
        {
            bool found = false;
            int secondsRemaining = 0;
            // The request is keyed by the TimerId read into Id. The responder reports found and
            // remaining seconds together.
            Signals.Get<RequestTimerSecondsRemainingSignal>().Dispatch(Id, (valueFound, value) =>
            {
                found = valueFound;
                secondsRemaining = value;
            });

            currentValue = secondsRemaining;
            // An unknown timer reports not-ready. Otherwise 0 is a real value, so "LessThanOrEqual
            // 0" holds once a known timer runs out.
            return found;
        }
    }
}
