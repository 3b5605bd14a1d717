/*
 * Builds an OR node of a condition tree from JSON by deserializing each entry of its Conditions
 * array through ConditionRegistry, one level deeper. It evaluates the children in order, awaiting
 * one at a time until one is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VALVATOR.Scripting.Conditions.Logic
{
    /// <summary>
    /// Composite condition that returns true when at least one child
    /// evaluates to true. Empty children evaluate to false (the empty OR is
    /// the identity).
    /// </summary>
    public sealed class OrCondition : ConditionBase
    {
        private readonly IReadOnlyList<ConditionBase> _children;

        public OrCondition(JObject json, int depth)
        {
            JArray childrenJson = json?["Conditions"] as JArray;
            if (childrenJson == null)
            {
                throw new ArgumentException("'Or' requires a Conditions array.", nameof(json));
            }

            // Oversized lists are logged and truncated to the first 64 entries instead of being
            // rejected, so later entries are never deserialized.
            if (childrenJson.Count > 64)
            {
                Debug.LogError(
                    $"[{nameof(OrCondition)}] Has {childrenJson.Count} children; " +
                    "truncating to 64.");
                childrenJson = new JArray(childrenJson.Take(64));
            }

            List<ConditionBase> children = new List<ConditionBase>();
            foreach (JToken childToken in childrenJson)
            {
                children.Add(ConditionRegistry.Deserialize(childToken as JObject, depth + 1));
            }

            _children = children;
        }

        public override async UniTask<bool> Evaluate(ConditionContext context)
        {
            foreach (ConditionBase child in _children)
            {
                // Short-circuits: for children [false, true, false] the third is never awaited,
                // and an empty list falls through to the final false.
                if (await child.Evaluate(context))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
