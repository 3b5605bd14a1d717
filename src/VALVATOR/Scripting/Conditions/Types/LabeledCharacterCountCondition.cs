using VALVATOR.CoreTypes;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Compares the count of currently spawned objects tagged with the
    /// configured label against a numeric value via one of six operators:
    /// <code>
    /// {
    ///     "$type": "LabeledCharacterCount",
    ///     "Label": "us_interceptor_sup_intr_sm",
    ///     "Operator": "Equals",
    ///     "Value": 0
    /// }
    /// </code>
    /// Resolves the label through
    /// <see cref="VALVATOR.CoreTypes.SpawnedObjectQuery"/>. Always evaluates,
    /// so this condition is most useful for "until N of this class are
    /// alive" style gates.
    /// </summary>
    public sealed class LabeledCharacterCountCondition : ComparisonConditionBase<int>
    {
        public LabeledCharacterCountCondition(JObject json)
            : base(json, idFieldName: "Label", expectedTypeDescription: "an integer")
        {
        }

        /// <summary>
        /// Always reports ready, so zero spawned objects is a real count. "Equals" with Value 0
        /// holds once none with the label remain.
        /// </summary>
        protected override bool TryGetCurrentValue(out int currentValue)
        {
            currentValue = SpawnedObjectQuery.CountByLabel(Id);
            return true;
        }
    }
}
