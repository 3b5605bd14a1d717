/*
 * Lets a cue written as JSON text be run against scene objects from three entry points: the submit
 * button copies the input field into rawMessage, a configured key copies a canned message, and
 * inspector buttons run whatever text is current. Every path parses rawMessage into a Cue and
 * executes it, either for the single configured id or for each NPC carrying the configured label.
 * Parse failures and exceptions are logged rather than thrown.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.NPCs;
using VALVATOR.Scripting;
using EditorAttributes;
using TMPro;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector
{
    public class CueController : MonoBehaviour
    {
        /// <summary>
        /// Id passed to Cue.Execute by ExecuteCueById, so every submitted or canned message targets
        /// this object.
        /// </summary>
        [SerializeField] private int targetObjectId;
        /// <summary>
        /// Matched against each NpcAffiliationState, and only by the label inspector button.
        /// </summary>
        [SerializeField] private string targetObjectLabel = "Federation";
        [SerializeField] private Button submitButton;
        [SerializeField] private TMP_InputField inputField;

        /// <summary>
        /// Shared buffer for cue JSON that OnSubmit and canned keys overwrite just before
        /// executing, so the last text sent stays visible in the inspector.
        /// </summary>
        [TextArea(4, 15)]
        [SerializeField] private string rawMessage;

        [Header("Debugging")]
        [SerializeField] private CannedMessages[] cannedMessages;

        private void OnEnable()
        {
            // Removed again in OnDisable so that re-enabling the component does not register
            // OnSubmit twice.
            submitButton.onClick.AddListener(OnSubmit);
        }

        private void OnDisable()
        {
            submitButton.onClick.RemoveListener(OnSubmit);
        }

        private void OnSubmit()
        {
            rawMessage = inputField.text;
            ExecuteCueById();
        }

        private void Update()
        {
            // Every canned entry is checked each frame, and two entries on one key both fire; each
            // still runs its own text because parsing happens before the next entry overwrites
            // rawMessage.
            foreach (CannedMessages cannedMessage in cannedMessages)
            {
                if (Input.GetKeyDown(cannedMessage.key))
                {
                    rawMessage = cannedMessage.message;
                    ExecuteCueById();
                }
            }

            // Only the left Control key counts, and the clipboard replaces the field's whole text
            // rather than inserting at the caret.
            if (Input.GetKeyDown(KeyCode.V) && Input.GetKey(KeyCode.LeftControl))
            {
                inputField.text = GUIUtility.systemCopyBuffer;
            }
        }

        [Serializable]
        public class CannedMessages
        {
            public KeyCode key;
            [TextArea(4, 15)]
            public string message;
        }

        /// <summary>
        /// Being async void, callers return at once without waiting for the cue, so any parse or
        /// Execute exception has to be caught and logged here.
        /// </summary>
        [Button("Execute Cue By Id")]
        private async void ExecuteCueById()
        {
            try
            {
                if (JsonHelper.TryDeserializeObject(rawMessage, out Cue cue))
                {
                    await cue.Execute(targetObjectId);
                }
                else
                {
                    Debug.LogError($"[CueController] Failed to parse cue: {rawMessage}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[CueController] Failed to execute cue: {rawMessage}. Exception: {e}");
            }
        }

        [Button("Execute Cue By Label")]
        private async void ExecuteCueByLabel()
        {
            try
            {
                if (JsonHelper.TryDeserializeObject(rawMessage, out Cue cue))
                {
                    var npcStates = FindObjectsByType<NpcAffiliationState>();

                    // NPCs are handled one at a time, each Execute awaited before the next is
                    // checked, and an exception on one NPC ends the loop for all remaining ones.
                    foreach (var npcState in npcStates)
                    {
                        // Unity's null check also skips components destroyed while earlier cues
                        // were awaited.
                        if (npcState == null) continue;

                        if (npcState.TryGetIdIfHasLabel(targetObjectLabel, out var npcId))
                        {
                            await cue.Execute(npcId);
                        }
                    }
                }
                else
                {
                    Debug.LogError($"[CueController] Failed to parse cue: {rawMessage}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[CueController] Failed to execute cue: {rawMessage}. Exception: {e}");
            }
        }
    }
}
