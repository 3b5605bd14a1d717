/*
 * Shared base for conditions that compare a live value against a threshold read from JSON. The
 * constructor checks and stores an optional id field, a Threshold converted to T and a Comparison
 * operator, throwing on any missing or malformed part. Subclasses only supply the current value.
 * Evaluate returns false when no value is available; otherwise it returns the result of comparing
 * the value to the threshold.
 */
using System;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public abstract class ComparisonConditionBase<T> : ConditionBase
        where T : IComparable<T>
    {
        /// <summary>
        /// Trimmed but kept in its original case; case is ignored when matching.
        /// </summary>
        private readonly string _comparison;
        /// <summary>
        /// Null when the subclass passes no id field name.
        /// </summary>
        protected readonly string Id;
        protected readonly T Threshold;

        /// <summary>
        /// Returning false makes Evaluate yield false without comparing.
        /// </summary>
        protected abstract bool TryGetCurrentValue(out T currentValue);

        protected ComparisonConditionBase(JObject json, string expectedTypeDescription)
            : this(json, null, expectedTypeDescription)
        {
        }

        protected ComparisonConditionBase(JObject json, string idFieldName, string expectedTypeDescription)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // The id check runs only when a field name is given, as for counters and inventory
            // items.
            if (idFieldName != null)
            {
                Id = (string)json[idFieldName];
                if (string.IsNullOrWhiteSpace(Id))
                {
                    throw new ArgumentException($"{idFieldName} is required.", nameof(json));
                }
            }

            // Threshold goes through its invariant-culture string form and Convert.ChangeType, so
            // for int both 5 and "5" work, while 3.5 fails with a FormatException and throws here.
            if (json["Threshold"] == null || !TryParseThreshold(Convert.ToString((json["Threshold"] as JValue)?.Value ?? json["Threshold"], CultureInfo.InvariantCulture), out var threshold))
            {
                throw new ArgumentException($"Threshold must be {expectedTypeDescription}.", nameof(json));
            }

            Threshold = threshold;
            _comparison = (string)json["Comparison"];
            
            if (string.IsNullOrWhiteSpace(_comparison))
            {
                throw new ArgumentException("Comparison is required.", nameof(json));
            }

            // Checked here so that a bad operator fails at load time, not during evaluation.
            _comparison = _comparison.Trim();
            if (!IsSupportedComparison(_comparison))
            {
                throw new ArgumentException("Comparison must be GreaterThan, LessThan, EqualTo, GreaterThanOrEqualTo, or LessThanOrEqualTo.", nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            if (!TryGetCurrentValue(out var currentValue))
            {
                return UniTask.FromResult(false);
            }

            return UniTask.FromResult(Compare(currentValue));
        }

        /// <summary>
        /// Maps the sign of CompareTo to the operator: with threshold 3 and current value 3,
        /// "&gt;=" gives true and "&gt;" gives false.
        /// </summary>
        private bool Compare(T currentValue)
        {
            // using CompareTo to support numeric types, including float
            var typeCompare = currentValue.CompareTo(Threshold);

            switch (_comparison.ToLowerInvariant())
            {
                case "greaterthan":
                case "morethan":
                case ">":
                    return typeCompare > 0;
                case "lessthan":
                case "<":
                    return typeCompare < 0;
                case "equalto":
                case "equal":
                case "equals":
                case "=":
                case "==":
                    return typeCompare == 0;
                case "greaterthanorequalto":
                case ">=":
                    return typeCompare >= 0;
                case "lessthanorequalto":
                case "<=":
                    return typeCompare <= 0;
                default:
                    // Reached only if this list and IsSupportedComparison disagree, so both must
                    // be edited together.
                    throw new InvalidOperationException($"Unsupported comparison '{_comparison}'.");
            }
        }

        /// <summary>
        /// Accepts exactly the spellings Compare handles, ignoring case.
        /// </summary>
        private static bool IsSupportedComparison(string comparison)
        {
            switch (comparison.ToLowerInvariant())
            {
                case "greaterthan":
                case "morethan":
                case ">":
                case "lessthan":
                case "<":
                case "equalto":
                case "equal":
                case "equals":
                case "=":
                case "==":
                case "greaterthanorequalto":
                case ">=":
                case "lessthanorequalto":
                case "<=":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns conversion failures into false; other exception types still reach the caller.
        /// </summary>
        private static bool TryParseThreshold(string value, out T threshold)
        {
            try
            {
                threshold = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                threshold = default!;
                return false;
            }
            catch (InvalidCastException)
            {
                threshold = default!;
                return false;
            }
            catch (OverflowException)
            {
                threshold = default!;
                return false;
            }
        }
    }
}
