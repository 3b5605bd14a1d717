/*
 * Lets an operator type a cue as JSON text and run it against the assigned ship's Id when the
 * execute button is clicked. The button handler is synchronous and hands the work to an async
 * method, which logs parse failures and any exception thrown while the cue runs.
 */
#nullable enable

using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using System;
using TMPro;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdCueManualEntryUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private Button executeButton;

        private void Awake()
        {
            executeButton.onClick.AddListener(OnExecuteButtonClicked);
        }

        private void OnDestroy()
        {
            executeButton.onClick.RemoveListener(OnExecuteButtonClicked);
        }

        private void OnExecuteButtonClicked()
        {
            // Forget starts the UniTaskVoid without awaiting it, so the try/catch inside the async
            // method is the only place errors from parsing or execution are handled.
            OnExecuteButtonClickedAsync().Forget();
        }

        private async UniTaskVoid OnExecuteButtonClickedAsync()
        {
            // Attempt to parse the cue from the text
            try
            {
                if (JsonHelper.TryDeserializeObject(inputField.text, out Cue cue))
                {
                    // Execute is awaited inside the try, so a failure while the cue runs reaches
                    // the catch, not just a failure to parse it.
                    await cue.Execute(assignedShip.Id);
                }
                else
                {
                    Debug.LogError("[CueController] Failed to parse cue: " + inputField.text);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[CueController] Failed to execute cue: {inputField.text}. Exception: {e}");
            }
        }

        public void OpenScriptsFolder()
        {
            ConfigManager.OpenScriptingFolder();
        }
    }
}
