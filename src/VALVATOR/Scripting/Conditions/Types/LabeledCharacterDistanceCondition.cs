using System;
using VALVATOR.CoreTypes;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// Compares the straight-line distance between two labeled spawned
    /// objects against a numeric value:
    /// <code>
    /// {
    ///     "$type": "LabeledCharacterDistance",
    ///     "CharacterALabel": "us_interceptor_sup_intr_sm",
    ///     "CharacterBLabel": "player",
    ///     "Operator": "LessThanOrEqual",
    ///     "Value": 5000
    /// }
    /// </code>
    /// Resolves both labels through
    /// <see cref="VALVATOR.CoreTypes.SpawnedObjectQuery"/>. The condition is
    /// "ready" only when both labels resolve simultaneously.
    /// </summary>
    public sealed class LabeledCharacterDistanceCondition : ComparisonConditionBase<float>
    {
        /// <summary>
        /// The second label. The first label is read by the base class from "CharacterALabel" into
        /// Id.
        /// </summary>
        private readonly string _characterBLabel;

        public LabeledCharacterDistanceCondition(JObject json)
            : base(json, idFieldName: "CharacterALabel", expectedTypeDescription: "a number")
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            _characterBLabel = (string)json["CharacterBLabel"];
            // A missing, empty or whitespace-only label throws here at load time instead of
            // failing later during evaluation.
            if (string.IsNullOrWhiteSpace(_characterBLabel))
            {
                throw new ArgumentException(
                    "CharacterBLabel is required.",
                    nameof(json));
            }
        }

        protected override bool TryGetCurrentValue(out float currentValue)
        {
            (bool foundA, Vector3 positionA) = SpawnedObjectQuery.PositionByLabel(Id);
            (bool foundB, Vector3 positionB) = SpawnedObjectQuery.PositionByLabel(_characterBLabel);
            // The distance is computed even when a lookup misses. It means something only when
            // both lookups succeed, which the return value reports. For example, (0,0,0) and
            // (3,4,0) give 5.
            currentValue = Vector3.Distance(positionA, positionB);
            return foundA && foundB;
        }
    }
}
