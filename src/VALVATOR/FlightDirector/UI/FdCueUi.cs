/*
 * Shows a detail panel for one cue. OpenPanel stores the cue, fills in the readable title and raw
 * type key, asks the data handler to build the cue's fields, and then shows the panel. The execute
 * button runs the stored cue against the ship id held by FdScriptUi. The close button hides the
 * panel and raises OnCueCiClosed. Button listeners are attached in OnEnable and removed in
 * OnDisable, so clicks are only handled while the component is enabled.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using Template.Scripts.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class FdCueUi: MonoBehaviour
    {
        [SerializeField] private FdCueDataElementUiHandler dataHandler;
        [SerializeField] private FdScriptUi fdScriptUi;
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI panelLabel;
        [SerializeField] private TextMeshProUGUI typeLabel;
        [SerializeField] private ShowAndHideEffect panel;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button executeButton;
        
        public event Action OnCueCiClosed;
        
        private Cue _cue;

        private void OnEnable()
        {
            closeButton.onClick.AddListener(OnCloseButtonClicked);
            executeButton.onClick.AddListener(OnExecuteButtonClicked);
        }

        private void OnDisable()
        {
            closeButton.onClick.RemoveListener(OnCloseButtonClicked);
            executeButton.onClick.RemoveListener(OnExecuteButtonClicked);
        }

        public void OpenPanel(Cue cue)
        {
            // The cue is stored before UpdatePanel runs, because UpdatePanel reads _cue instead of
            // taking it as a parameter.
            _cue = cue;
            UpdatePanel();
            panel.Show();
        }

        private void UpdatePanel()
        {
            var cueTypeKey = _cue.type;
           
            // Use the static utility to get the user-friendly label
            var titleText = CueTypeTranslator.GetReadableText(cueTypeKey, _cue.Data);
            panelLabel.SetText(titleText);
            // The raw type key is shown next to the translated title.
            typeLabel.SetText(cueTypeKey);

            dataHandler.GenerateUiForCue(_cue);
        }

        private void OnCloseButtonClicked()
        {
            panel.Hide();
            OnCueCiClosed?.Invoke();
        }

        private void OnExecuteButtonClicked()
        {
            // The returned task is not awaited, so the click handler returns at once while the cue
            // runs.
            _cue.Execute(fdScriptUi.AssignedObjectId).Forget();
        }
    }
}
