using VALVATOR.CoreTypes;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Reads the health value of a labeled spawned object:
    /// <code>
    /// {
    ///     "$type": "LabeledCharacterHealth",
    ///     "Label": "player",
    ///     "Operator": "LessThanOrEqual",
    ///     "Value": 0.25
    /// }
    /// </code>
    /// <para>
    /// Resolves the label through
    /// <see cref="VALVATOR.CoreTypes.SpawnedObjectQuery"/>. A negative value is
    /// treated as not yet available.
    /// </para>
    /// </summary>
    public sealed class LabeledCharacterHealthCondition : ComparisonConditionBase<float>
    {
        public LabeledCharacterHealthCondition(JObject json)
            : base(json, idFieldName: "Label", expectedTypeDescription: "a number")
        {
        }

        protected override bool TryGetCurrentValue(out float currentValue)
        {
            // Values below zero mean not yet available. Exactly 0 counts as a real reading, so
            // "LessThanOrEqual 0.25" can hold at 0.
            currentValue = SpawnedObjectQuery.HealthByLabel(Id);
            return currentValue >= 0f;
        }
    }
}
