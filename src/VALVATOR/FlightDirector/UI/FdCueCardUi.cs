/*
 * Edits one CueCard in a panel. OpenPanel stores the card, fills the inputs, applies its colour
 * and rebuilds the cue list. Later edits write straight into that card. Label and colour changes
 * raise OnCueCardUpdated, while id changes raise nothing. Reorders raise OnCueReordered with the
 * indices, and this class does not reorder the card's cues itself. Listeners are added in OnEnable
 * and removed in OnDisable, and closing the cue editor rebuilds the list.
 */
using System;
using System.Collections.Generic;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Template.Scripts.UI;
using UnityEngine.Events;
using static UnityEngine.UI.Extensions.ReorderableList;

namespace VALVATOR.FlightDirector.UI
{
    public class FdCueCardUi : MonoBehaviour
    {
        private static readonly Color BaseColor = new Color(0.1882353f, 0.1882353f, 0.1882353f, 1f);

        [SerializeField] private GameObject cueListItemPrefab;
        [SerializeField] private FdScriptUi fdScriptUi;
        [SerializeField] private FdCueUi fdCueUi;

        [Header("UI References")]
        [SerializeField] private TMP_InputField labelInput;
        [SerializeField] private TMP_InputField idInput;
        [SerializeField] private ShowAndHideEffect panel;
        [SerializeField] private Button closeButton;
        [SerializeField] private Image background;
        [SerializeField] private Gradient2 outline;
        [SerializeField] private Transform cueListParent;
        [SerializeField] private ReorderableList cueList;
        [SerializeField] private Canvas canvas;

        [Header("Settings")]
        [SerializeField, Range(0f, 1f)] private float blendFactor;
        /// <summary>
        /// Each toggle stands for a colour string; switching a toggle on stores its text as the
        /// card's color.
        /// </summary>
        [SerializeField] private ToggleStringPair[] toggleStringPairs;

        [Serializable]
        class ToggleStringPair
        {
            public Toggle toggle;
            public string text;
        }

        private CueCard _cueCard;
        /// <summary>
        /// Holds the lambdas in the same order as toggleStringPairs so OnDisable can remove the
        /// exact delegate instances; a newly built lambda would not match and would stay
        /// subscribed.
        /// </summary>
        private readonly List<UnityAction<bool>> _toggleListeners = new();

        [Space(10)]
        [SerializeField, ReadOnly] private List<CueCardCueListItemUi> cueListItems = new();

        public event Action<CueCard> OnCueCardUpdated;
        public event Action<CueCard, int, int> OnCueReordered; // cueCard, fromIndex, toIndex

        private void OnEnable()
        {
            labelInput.onEndEdit.AddListener(OnLabelChanged);
            idInput.onEndEdit.AddListener(OnIdChanged);
            closeButton.onClick.AddListener(OnCloseButtonClicked);
            fdCueUi.OnCueCiClosed += OnCueCiClosed;

            cueList.OnElementDropped.AddListener(OnElementDisplacedTo);

            foreach (var pair in toggleStringPairs)
            {
                // The text is read once, at enable time; changing pair.text later does not reach
                // the listener until the next OnEnable.
                var color = pair.text;
                UnityAction<bool> listener = isOn => OnToggleChanged(isOn, color);
                _toggleListeners.Add(listener);
                pair.toggle.onValueChanged.AddListener(listener);
            }
        }

        private void OnDisable()
        {
            labelInput.onEndEdit.RemoveListener(OnLabelChanged);
            idInput.onEndEdit.RemoveListener(OnIdChanged);
            closeButton.onClick.RemoveListener(OnCloseButtonClicked);
            fdCueUi.OnCueCiClosed -= OnCueCiClosed;

            cueList.OnElementDropped.RemoveListener(OnElementDisplacedTo);

            // Index i pairs each toggle with the listener added for it in OnEnable; bounding by
            // both counts keeps a size mismatch from indexing out of range.
            for (var i = 0; i < toggleStringPairs.Length && i < _toggleListeners.Count; i++)
                toggleStringPairs[i].toggle.onValueChanged.RemoveListener(_toggleListeners[i]);
            _toggleListeners.Clear();
        }

        public void OpenPanel(CueCard cueCard)
        {
            _cueCard = cueCard;
            // Sets the text without raising the field's change events, so filling the panel does
            // not count as an edit.
            labelInput.SetTextWithoutNotify(cueCard.label);
            idInput.SetTextWithoutNotify(cueCard.id);
            // _cueCard must be assigned before these calls, because both read it.
            UpdateColor();
            UpdateCueList();
            panel.Show();
        }

        private void OnLabelChanged(string label)
        {
            _cueCard.label = label;
            OnCueCardUpdated?.Invoke(_cueCard);
        }

        private void OnToggleChanged(bool isOn, string color)
        {
            // Only a toggle switched on changes the colour; switching one off leaves the card's
            // colour as it is.
            if (!isOn) return;
            OnColorChanged(color);
        }

        private void OnColorChanged(string color)
        {
            _cueCard.color = color;
            UpdateColor();
            OnCueCardUpdated?.Invoke(_cueCard);
        }

        private void UpdateColor()
        {
            CueCardColorUtility.ProcessBlendedColor(_cueCard, background, outline, BaseColor, blendFactor);

            foreach (var pair in toggleStringPairs)
                pair.toggle.SetIsOnWithoutNotify(_cueCard.color.Equals(pair.text));

        }

        private void UpdateCueList()
        {
            // Destroy all existing cue items.
            foreach (var oldItem in cueListItems)
                Destroy(oldItem.gameObject);
            // Destroy takes effect at end of frame, but the list is emptied now so the rebuilt
            // items replace the old ones at once.
            cueListItems.Clear();

            // Create a new cue item for each cue in the cue card.
            foreach (var cue in _cueCard.cues)
            {
                // The prefab must carry a CueCardCueListItemUi component.
                var cueListItem = Instantiate(cueListItemPrefab, cueListParent).GetComponent<CueCardCueListItemUi>();
                cueListItem.Initialize(cue, fdScriptUi, fdCueUi);
                cueListItems.Add(cueListItem);
            }
        }

        private void OnIdChanged(string id)
        {
            // Unlike label and colour, an id change raises no OnCueCardUpdated.
            _cueCard.id = id;
        }

        private void OnElementDisplacedTo(ReorderableListEventStruct data)
        {
            // Only the indices are forwarded; subscribers must apply the move to the card's cues.
            OnCueReordered?.Invoke(_cueCard, data.FromIndex, data.ToIndex);
        }

        private void OnCloseButtonClicked()
        {
            panel.Hide();
            fdScriptUi.OnCueCardPanelOpened(false);
        }

        private void OnCueCiClosed()
        {
            // Rebuilds after the cue editor closes, so edits made there show in the list.
            UpdateCueList();
        }
    }
}
