/*
 * Keeps availableOptions and _itemButtons in step: each change to the option list calls
 * RebuildPanel, and ShowItems filters the buttons by index. Typing only updates Text and the
 * filter, while clicks go through OnItemClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.Events;

namespace UnityEngine.UI.Extensions
{
    /// <summary>
    /// The project's copy of the UI Extensions AutoCompleteComboBox: a TMP input field with a dropdown panel of
    /// options that is filtered by the typed text. Picking an option (or <see cref="SelectItemIndex"/>) raises
    /// <see cref="OnItemSelected"/>; <see cref="SetValueWithoutNotify"/> only shows a value.
    /// </summary>
    public class AutoCompleteComboBoxModified : MonoBehaviour
    {
        [Serializable]
        public class ItemSelectedEvent : UnityEvent<string>
        {
        }

        [SerializeField] private TMP_InputField mainInput;
        [SerializeField] private GameObject itemsPanel;
        [SerializeField] private Button itemTemplate;
        [SerializeField] private List<string> availableOptions = new();

        public ItemSelectedEvent OnItemSelected = new();

        private readonly List<Button> _itemButtons = new();

        /// <summary>
        /// Returns the live list; editing it directly leaves the buttons out of step until the next
        /// rebuild.
        /// </summary>
        public List<string> AvailableOptions => availableOptions;

        public string Text { get; private set; } = string.Empty;

        /// <summary>
        /// Hides the template row so that only its clones show, then builds buttons for the
        /// serialized options.
        /// </summary>
        private void Awake()
        {
            itemTemplate.gameObject.SetActive(false);
            itemsPanel.SetActive(false);
            RebuildPanel();
        }

        private void OnEnable()
        {
            mainInput.onValueChanged.AddListener(OnValueChanged);
            mainInput.onSelect.AddListener(OnInputSelected);
        }

        private void OnDisable()
        {
            mainInput.onValueChanged.RemoveListener(OnValueChanged);
            mainInput.onSelect.RemoveListener(OnInputSelected);
            itemsPanel.SetActive(false);
        }

        public void AddItem(string item)
        {
            // Contains is case-sensitive, so after "Alpha" a second "Alpha" is refused but "alpha"
            // is still added.
            if (availableOptions.Contains(item))
            {
                Debug.LogWarning($"[{nameof(AutoCompleteComboBoxModified)}] Items may only exist once. '{item}' can not be added.");
                return;
            }

            availableOptions.Add(item);
            RebuildPanel();
        }

        public void RemoveItem(string item)
        {
            if (availableOptions.Remove(item))
            {
                RebuildPanel();
            }
        }

        public void SetAvailableOptions(List<string> newOptions)
        {
            // Distinct keeps the first copy of each value in its order, and ToList makes a new
            // list, so later edits to the caller's list don't reach this one.
            availableOptions = newOptions.Distinct().ToList();
            RebuildPanel();
        }

        public void ResetItems()
        {
            availableOptions.Clear();
            RebuildPanel();
        }

        public void SelectItemIndex(int index)
        {
            // Out-of-range indexes are ignored, with no warning and no event.
            if (index < 0 || index >= availableOptions.Count)
            {
                return;
            }

            OnItemClicked(availableOptions[index]);
        }

        public void SetValueWithoutNotify(string value)
        {
            // A null value is stored as an empty string; no event fires and the panel closes.
            Text = value ?? string.Empty;
            mainInput.SetTextWithoutNotify(Text);
            itemsPanel.SetActive(false);
        }

        public void Focus()
        {
            mainInput.Select();
            mainInput.ActivateInputField();
        }

        private void OnItemClicked(string item)
        {
            Text = item;
            // The silent set keeps onValueChanged from firing, which would otherwise reopen the
            // panel filtered by the chosen text.
            mainInput.SetTextWithoutNotify(item);
            itemsPanel.SetActive(false);
            OnItemSelected.Invoke(item);
        }

        private void OnInputSelected(string currentText)
        {
            // Selecting the field lists every option, whatever text the field already holds.
            ShowItems(string.Empty);
        }

        private void OnValueChanged(string currentText)
        {
            // Free-typed text becomes Text even when it matches no option, and OnItemSelected is
            // not raised.
            Text = currentText;
            ShowItems(currentText);
        }

        // Shows the panel with the options that contain the filter text (all options for an empty filter).
        private void ShowItems(string filter)
        {
            var anyShown = false;
            for (var i = 0; i < _itemButtons.Count; i++)
            {
                // Case-insensitive substring match, so filter "ra" shows "Raider" and "Hydra";
                // with no buttons or no matches the panel stays hidden.
                var matches = string.IsNullOrEmpty(filter)
                              || availableOptions[i].IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                _itemButtons[i].gameObject.SetActive(matches);
                anyShown |= matches;
            }

            itemsPanel.SetActive(anyShown);
        }

        // One button per option, cloned from the template row.
        private void RebuildPanel()
        {
            foreach (var itemButton in _itemButtons)
            {
                // Destroy takes effect at the end of the frame, but the buttons leave the list at
                // once.
                Destroy(itemButton.gameObject);
            }

            _itemButtons.Clear();

            foreach (var option in availableOptions)
            {
                var itemButton = Instantiate(itemTemplate, itemTemplate.transform.parent);
                var label = itemButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.SetText(option);
                }

                // Each lambda captures its own option, because a foreach variable is fresh on each
                // iteration.
                itemButton.onClick.AddListener(() => OnItemClicked(option));
                itemButton.gameObject.SetActive(true);
                _itemButtons.Add(itemButton);
            }
        }
    }
}
