/*
 * One row in a cue card's list of cues: it shows a readable label for its cue, runs the cue on a
 * click, and asks the cue panel to open it on a double-click. Initialize must run before either
 * button is used, because both handlers read the references it stores.
 */
using VALVATOR.Scripting;
using Cue = VALVATOR.Scripting.Cue;
using VALVATOR.CoreTypes.Messaging;
using TMPro;
using Cysharp.Threading.Tasks;
using VALVATOR.Networking;
using EditorAttributes;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class CueCardCueListItemUi : MonoBehaviour
    {
        [SerializeField]
        [ReadOnly]
        private Cue cue;

        [Header("References")]
        [SerializeField]
        private TextMeshProUGUI label;

        [SerializeField]
        private Button executeButton;

        [SerializeField]
        private ButtonDoubleClickListener openCueButton;

        private FdScriptUi _fdScriptUi;

        private FdCueUi _cueUi;

        /// <summary>
        /// Starts far in the past, so the first click always passes the 0.5-second guard in
        /// OnExecuteButton.
        /// </summary>
        private float _lastExecuteTime = -1000f;

        private const float DoubleClickGuardTime = 0.5f;

        private void OnEnable()
        {
            executeButton.onClick.AddListener(OnExecuteButton);
            openCueButton.onDoubleClick.AddListener(OnOpenCueCardButton);
        }

        private void OnDisable()
        {
            executeButton.onClick.RemoveListener(OnExecuteButton);
            openCueButton.onDoubleClick.RemoveListener(OnOpenCueCardButton);
        }

        public void Initialize(Cue newCue, FdScriptUi fdScriptUi, FdCueUi newCueUi)
        {
            _fdScriptUi = fdScriptUi;
            _cueUi = newCueUi;

            cue = newCue;

            var value = CueTypeTranslator.GetReadableText(cue.type, cue.Data, true);

            label.SetText(value);
        }

        private void OnExecuteButton()
        {
            // A click less than 0.5 seconds after the last accepted one is dropped; clicks at 10.0
            // and 10.3 run the cue only once.
            if (Time.time - _lastExecuteTime < DoubleClickGuardTime)
            {
                return;
            }

            _lastExecuteTime = Time.time;

            // The cue runs asynchronously and is not awaited; Forget lets it keep running after
            // the handler returns.
            cue.Execute(_fdScriptUi.AssignedObjectId).Forget();
        }

        private void OnOpenCueCardButton()
        {
            _cueUi.OpenPanel(cue);
        }
    }
}
