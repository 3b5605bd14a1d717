/*
 * Builds a condition object tree from JSON by reading its ConditionType field and constructing the
 * matching logic or leaf condition class. Null input, excess nesting, a missing or unknown type,
 * or a constructor exception each yield a PermanentFalseCondition instead of throwing, so callers
 * get back something they can evaluate. Depth is passed into the And/Or/Not constructors to bound
 * recursion.
 */
using System;
using VALVATOR.Scripting.Conditions.Logic;
using VALVATOR.Scripting.Conditions.Types;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VALVATOR.Scripting.Conditions
{
    public static class ConditionRegistry
    {
        /// <summary>
        /// Deserialize calls at depth 8 or more are refused, so only depths 0 through 7 produce
        /// real conditions.
        /// </summary>
        private const int MaxDepth = 8;
        
        /// <summary>
        /// Public entry point, which starts at depth 0.
        /// </summary>
        public static ConditionBase Deserialize(JObject json)
        {
            return Deserialize(json, 0);
        }
        
        internal static ConditionBase Deserialize(JObject json, int depth)
        {
            // if the json is null, we should fail out by default.
            if (json == null)
            {
                // A null object becomes a condition that never holds, and nothing is logged.
                return new PermanentFalseCondition();
            }
            
            if (depth >= MaxDepth)
            {
                return Fail("Maximum condition nesting depth exceeded.");
            }

            // get the condition type
            var conditionType = (string)json["ConditionType"];
            
            // and make sure it isn't empty
            if (string.IsNullOrWhiteSpace(conditionType))
            {
                // Covers absent, null, empty and whitespace-only ConditionType values.
                return Fail("ConditionType is missing.");
            }

            try
            {
                // Matching trims and lowercases the type, so " Counter " and "COUNTER" both pick
                // CounterCondition; anything unmatched goes to WarnAndFalse.
                return conditionType.Trim().ToLowerInvariant() switch
                {
                    // logic
                    "and" => new AndCondition(json, depth),
                    "or" => new OrCondition(json, depth),
                    "not" => new NotCondition(json, depth),

                    // condition types
                    "counter" => new CounterCondition(json),
                    "timer" => new TimerCondition(json),
                    "inventory" => new InventoryCondition(json),
                    "labeledcharactercount" => new LabeledCharacterCountCondition(json),
                    "labeledcharacterhealth" => new LabeledCharacterHealthCondition(json),
                    "labeledcharacterdistance" => new LabeledCharacterDistanceCondition(json),
                    "systemhealth" => new SystemHealthCondition(json),
                    "systempower" => new SystemPowerCondition(json),
                    "reactortemperature" => new ReactorTemperatureCondition(json),
                    "crewstationloggedin" => new CrewStationLoggedInCondition(json),
                    "crewstationloggedincount" => new CrewStationLoggedInCountCondition(json),
                    "crewstationconnectedcount" => new CrewStationConnectedCountCondition(json),
                    "crewstationmoduleavailable" => new CrewStationModuleAvailableCondition(json),
                    "shieldsup" => new ShieldsUpCondition(json),
                    "stealthed" => new StealthedCondition(json),
                    "currentstarmaplocation" => new CurrentStarMapLocationCondition(json),
                    "previousstarmaplocation" => new PreviousStarMapLocationCondition(json),
                    "inhyperspace" => new InHyperspaceCondition(json),
                    "hyperjumpingtolocation" => new HyperjumpingToLocationCondition(json),
                    "skybox" => new SkyboxCondition(json),
                    "playershipspeed" => new ShipSpeedCondition(json),
                    _ => WarnAndFalse(conditionType)
                };
            }
            catch (Exception e)
            {
                // Constructors throw on missing or invalid fields, such as a non-integer
                // Threshold; those exceptions end here as a logged false condition.
                return Fail($"Failed to deserialize condition: {json}, exception: {e.Message}");
            }
        }

        /// <summary>
        /// Logs the raw, untrimmed type name as a warning rather than an error.
        /// </summary>
        private static ConditionBase WarnAndFalse(string type)
        {
            Debug.LogWarning($"[ConditionRegistry] Unknown ConditionType '{type}'.");
            return new PermanentFalseCondition();
        }

        private static ConditionBase Fail(string message)
        {
            Debug.LogError($"[ConditionRegistry] Fail: {message}");
            return new PermanentFalseCondition();
        }
    }
}
