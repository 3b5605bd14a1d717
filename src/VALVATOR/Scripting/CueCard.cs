/*
 * Runs a card's cues in order for one target player, behind an optional condition, and raises
 * OnExecuted when it finishes. Execute first fills Condition from conditionId when no inline
 * condition is set and keeps the result for later runs. If the condition evaluates false, it sends
 * an alert cue instead and runs no cues.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.Scripting.Conditions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using static VALVATOR.Scripting.CueCard;

namespace VALVATOR.Scripting
{
    [System.Serializable]
    public class CueCard
    {
        public string id;
        public string label;

        public List<Cue> cues;
        public Newtonsoft.Json.Linq.JObject Condition;
        public string conditionId;
        public bool autoAdvance;
        public string color = "Gray";
        public event System.Action<CueCard, int> OnExecuted;

        /// <param name="targetObjectId">The network ID of the player who owns this element. This ID is used to route play commands to the right player "UI," the gameobject that displays the text, choices, effects, etc. Without this player's UI will not display that you're talking, or words </param>
        public async UniTask Execute(int targetObjectId)
        {
            // The lookup runs before the check so that a card naming only a conditionId is still
            // gated.
            ResolveConditionId();

            if (Condition != null && !await ConditionUtilities.EvaluateAsync(Condition, targetObjectId))
            { 
                Debug.Log("[CueCard] Skipping Cue Card because its conditions are not met.");
                Cue.CreateAndExecute("Alerts.RegisterEvent",
                    new { type = "FailedCondition", value = "Skipping '" + label + "' Cue Card  because its conditions are not met." },
                    targetObjectId);
                // The event fires on the skip path too, so listeners hear about skipped cards as
                // well as completed ones.
                OnExecuted?.Invoke(this, targetObjectId);
                return;
            }

            // Each cue is awaited before the next starts, so cues never overlap.
            foreach (Cue cue in cues)
            {
                await cue.Execute(targetObjectId);
                
            }
            OnExecuted?.Invoke(this, targetObjectId);
        }

        private void ResolveConditionId()
        {
            // An inline Condition takes precedence over conditionId, and a blank id means the card
            // has no condition.
            if (Condition != null || string.IsNullOrWhiteSpace(conditionId))
            {
                return;
            }

            if (ScriptUtility.Instance == null)
            {
                Debug.LogError($"[CueCard] Cannot resolve ConditionId '{conditionId}' because ScriptUtility is unavailable.");
                // The placeholder is stored in Condition, so later runs do not repeat the lookup.
                Condition = new JObject
                {
                    ["ConditionType"] = "__invalid__"
                };
                return;
            }

            Condition = ScriptUtility.Instance.ResolveConditionId(conditionId);
        }

        public void ReorderCues(int fromIndex, int toIndex)
        {
            // Equal or out-of-range indices leave the list unchanged.
            if (fromIndex == toIndex ||
                fromIndex < 0 || fromIndex >= cues.Count ||
                toIndex < 0 || toIndex >= cues.Count)
            {
                return;
            }

            Cue movedCue = cues[fromIndex];
            cues.RemoveAt(fromIndex);
            // toIndex counts positions after the removal: in [A,B,C], moving 0 to 2 leaves [B,C]
            // and then inserts A at the end, giving [B,C,A].
            cues.Insert(toIndex, movedCue);
        }
    }
}
