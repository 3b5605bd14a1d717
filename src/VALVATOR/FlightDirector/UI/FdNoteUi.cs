/*
 * Shows the assigned ship's flight-director notes one at a time in a mini panel, with an
 * expandable, scrollable full view. The note list changes only through
 * FlightDirectorNotesChangedSignal, which replaces the whole list for the matching ship and jumps
 * to the last note. Next and previous just move _currentIndex and call RefreshUi. RefreshUi
 * derives button visibility and both text fields from the list and the index. Clearing sends a cue
 * and relies on the signal to deliver the emptied list.
 */
using System.Collections.Generic;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Template.Scripts.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class FdNoteUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;

        [Header("Mini Panel")]
        [SerializeField] private Button[] nextButtons;
        [SerializeField] private Button[] previousButtons;
        [SerializeField] private Button expandButton;
        [SerializeField] private Button clearButton;
        [SerializeField] private TextMeshProUGUI noteText;
        [SerializeField] private ButtonDoubleClickListener textDoubleClickButton;

        [Header("Expanded Panel")]
        [SerializeField] private Button closeButton;
        [SerializeField] private TextMeshProUGUI noteTextExpanded;
        [SerializeField] private ShowAndHideEffect expandedPanel;
        [SerializeField] private ScrollRect scrollRect;

        /// <summary>
        /// The list starts empty, so the RefreshUi call in Start shows blank text and hides every
        /// button until the first signal arrives.
        /// </summary>
        private List<string> _notes = new();
        /// <summary>
        /// This index is only read while _notes is non-empty. An empty list from the signal sets it
        /// to -1, and RefreshUi's Count checks keep it from being used.
        /// </summary>
        private int _currentIndex;
        private bool _expanded;

        private void Awake()
        {
            foreach (var button in nextButtons)
            {
                button.onClick.AddListener(OnNextButton);
            }
            foreach (var button in previousButtons)
            {
                button.onClick.AddListener(OnPreviousButton);
            }
            expandButton.onClick.AddListener(OnExpandButton);
            clearButton.onClick.AddListener(OnClearButton);
            closeButton.onClick.AddListener(OnCloseButton);
            textDoubleClickButton.onDoubleClick.AddListener(OnTextDoubleClicked);

            Signals.Get<FlightDirectorNotesChangedSignal>().AddListener(OnFlightDirectorNotesChanged);
        }

        private void OnDestroy()
        {
            foreach (var button in nextButtons)
            {
                button.onClick.RemoveListener(OnNextButton);
            }
            foreach (var button in previousButtons)
            {
                button.onClick.RemoveListener(OnPreviousButton);
            }
            expandButton.onClick.RemoveListener(OnExpandButton);
            clearButton.onClick.RemoveListener(OnClearButton);
            closeButton.onClick.RemoveListener(OnCloseButton);
            textDoubleClickButton.onDoubleClick.RemoveListener(OnTextDoubleClicked);

            Signals.Get<FlightDirectorNotesChangedSignal>().RemoveListener(OnFlightDirectorNotesChanged);
        }

        private void Start()
        {
            RefreshUi();
        }

        private void OnFlightDirectorNotesChanged(int targetObjectId, List<string> value)
        {
            // The signal carries notes for every ship, and only those for the assigned ship are
            // shown.
            if (targetObjectId != assignedShip.Id) return;

            // This keeps the list reference passed by the signal, not a copy.
            _notes = value;

            // when a new note is added, select the last one (so it's shown)
            _currentIndex = _notes.Count - 1;

            RefreshUi();
        }

        private void RefreshUi()
        {
            foreach (var button in nextButtons)
            {
                // For example, with 3 notes, index 2 hides next and index 0 hides previous.
                // Buttons only appear when the move stays in range, so clicks cannot push the
                // index out of range.
                button.gameObject.SetActive(_notes.Count > 0 && _currentIndex < _notes.Count - 1);
            }
            foreach (var button in previousButtons)
            {
                button.gameObject.SetActive(_notes.Count > 0 && _currentIndex > 0);
            }
            // Expand and clear are hidden while there are no notes.
            expandButton.gameObject.SetActive(_notes.Count > 0);
            clearButton.gameObject.SetActive(_notes.Count > 0);

            if (_notes.Count > 0)
            {
                noteText.text = _notes[_currentIndex];
                noteTextExpanded.text = _notes[_currentIndex];
            }
            else
            {
                noteText.text = "";
                noteTextExpanded.text = "";
            }
            // The scroll resets on every refresh, so a newly shown note always starts at its top.
            ScrollToTop();
        }

        private void OnClearButton()
        {
            // The empty anonymous object is the cue data. The local list is emptied only when the
            // resulting signal comes back.
            Cue.CreateAndExecute("Scripts.ClearFlightDirectorNotes", new {}, assignedShip.Id);
        }

        private void OnPreviousButton()
        {
            _currentIndex--;
            RefreshUi();
        }
        
        private void OnNextButton()
        {
            _currentIndex++;
            RefreshUi();
        }

        private void OnExpandButton()
        {
            // The expand button works as a toggle: a second press closes the expanded panel
            // through OnCloseButton.
            if (!_expanded)
            {
                _expanded = true;
                expandedPanel.Show();
                ScrollToTop();
            }
            else
            {
                OnCloseButton();
            }
        }

        private void OnTextDoubleClicked()
        {
            // This matches the hidden expand button: with no notes, a double click does nothing.
            if (_notes.Count == 0) return;

            OnExpandButton();
        }

        private void OnCloseButton()
        {
            _expanded = false;
            expandedPanel.Hide();
        }

        private void ScrollToTop()
        {
            // In Unity, normalizedPosition y=1 is the top, y=0 is the bottom.
            scrollRect.verticalNormalizedPosition = 1f;
        }
    }
}
