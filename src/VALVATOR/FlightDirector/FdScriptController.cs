/*
 * Keeps one Script active for the Flight Director UI and writes UI edits back into it. Start
 * selects the configured default script id. Reorder events from the script list and cue-card
 * panels are applied directly to the active script or the given cue card. The reload button asks
 * ScriptUtility to reload, and OnScriptsReloaded then selects the same id again so the UI shows
 * the freshly loaded object.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.FlightDirector.UI;
using VALVATOR.Scripting;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector
{
    public class FdScriptController : MonoBehaviour
    {
        [SerializeField] private Script activeScript;

        [Header("References")]
        [SerializeField] private FdScriptUi scriptUi;
        [SerializeField] private FdCueCardUi cueCardUi;
        [SerializeField] private Button reloadButton;

        private void OnEnable()
        {
            scriptUi.OnCueCardReordered += OnCueCardReordered;
            cueCardUi.OnCueReordered += OnCueReordered;
            reloadButton.onClick.AddListener(OnReloadButton);
            
            // The reload event is hooked only if ScriptUtility exists when this component enables.
            if (ScriptUtility.Instance != null)
            {
                ScriptUtility.Instance.OnScriptsReloaded += OnScriptsReloaded;
            }
        }

        private void OnDisable()
        {
            scriptUi.OnCueCardReordered -= OnCueCardReordered;
            cueCardUi.OnCueReordered -= OnCueReordered;
            reloadButton.onClick.RemoveListener(OnReloadButton);
            
            if (ScriptUtility.Instance != null)
            {
                ScriptUtility.Instance.OnScriptsReloaded -= OnScriptsReloaded;
            }
        }

        private void Start()
        {
            SetActiveScript(ConfigManager.SelectedDefaultScriptId);
        }

        private void SetActiveScript(string id)
        {
            var script = ScriptUtility.Instance.GetScriptById(id);
            // On an unknown id the previous active script and the UI stay as they were.
            if (script == null)
            {
                Debug.LogError($"[FdScriptController] Script with id '{id}' not found.");
                return;
            }

            activeScript = script;
            scriptUi.SetActiveScript(script);
        }

        private void OnCueCardReordered(int fromIndex, int toIndex)
        {
            // Relies on Start having set activeScript; the indices come straight from the script
            // UI.
            activeScript.ReorderCueCards(fromIndex, toIndex);
        }

        /// <summary>
        /// Static because it acts only on the card passed in by the cue-card UI.
        /// </summary>
        private static void OnCueReordered(CueCard cueCard, int fromIndex, int toIndex)
        {
            cueCard.ReorderCues(fromIndex, toIndex);
        }

        private void OnReloadButton()
        {
            // The UI is not touched here; it refreshes only when OnScriptsReloaded fires.
            ScriptUtility.Instance.LoadScripts(activeScript.id).Forget();
        }
        
        private void OnScriptsReloaded(ConfigLoadStatus status)
        {
            // The id is looked up again because reloading may replace the Script object; if the id
            // is gone, the old script stays active.
            SetActiveScript(activeScript.id);
        }
    }
}
