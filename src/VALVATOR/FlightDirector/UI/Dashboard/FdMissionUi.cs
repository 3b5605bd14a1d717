/*
 * Edits the mission of the ship in assignedShip: the briefing text and the list of objective ids,
 * each objective shown as a pooled FdMissionObjectiveListItemUi row. Edits go out as Mission cues
 * targeted at the ship id, and the UI is updated from MissionBriefingChangedSignal and
 * MissionObjectivesJsonChangedSignal for that ship. The objective area switches between a list
 * view and an entry field holding all ids separated by semicolons; after each switch or list
 * rebuild, UpdateContentContainerHeight resizes the outer container to the summed preferred
 * heights of its active children. Listeners are set in Awake and removed in OnDestroy, so signals
 * are still handled while the object is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Mission;
using VALVATOR.Scripting;
using deVoid.Utils;
using EditorAttributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdMissionUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        /// <summary>
        /// Rows read the target ship id from here when they send cues.
        /// </summary>
        public AssignedShip AssignedShip => assignedShip;

        [Header("Mission Briefing")]
        [SerializeField] private TMP_InputField briefingInputField;

        [Header("Objective Creation")]
        [SerializeField] private GameObject entryContainer;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button saveButton;
        [SerializeField] private TMP_InputField objectiveInputField;

        [Header("Objective List")]
        [SerializeField] private GameObject listContainer;
        /// <summary>
        /// Height per list line; the list gets one line more than the number of shown rows.
        /// </summary>
        [SerializeField] private float listItemLineHeight = 64f;
        [SerializeField] private RectTransform listContainerRectTransform;
        [SerializeField] private RectTransform contentContainerRectTransform;
        [SerializeField] private LayoutElement listContainerLayoutElement;
        [SerializeField] private Button changeButton;
        [SerializeField] private Button addButton;
        [SerializeField] private TMP_InputField addInputField;
        [SerializeField] private List<FdMissionObjectiveListItemUi> missionObjectiveListItems;
        /// <summary>
        /// Children whose preferred heights add up to the content container height; only active
        /// ones count.
        /// </summary>
        [SerializeField] private List<LayoutElement> contentContainerLayoutElements;
        [SerializeField] private MonoBehaviorEventUtility monoBehaviorEventUtility;

        [SerializeField] [ReadOnly] private List<MissionObjective> objectives = new List<MissionObjective>();

        /// <summary>
        /// Treated like an empty string: no deserialization is tried.
        /// </summary>
        private const string EmptyListJson = "[]";
        /// <summary>
        /// True while a signal writes the briefing field, so OnEditBriefing ignores anything raised
        /// meanwhile.
        /// </summary>
        private bool _pauseUiNotificationCueExecution = false;

        private void Awake()
        {
            briefingInputField.onEndEdit.AddListener(OnEditBriefing);
            changeButton.onClick.AddListener(OnChangeButton);
            cancelButton.onClick.AddListener(OnCancelButton);
            saveButton.onClick.AddListener(OnSaveButton);
            addButton.onClick.AddListener(OnAddButton);
            // Recomputes the height whenever that utility's onEnable fires, so the layout follows
            // containers being shown.
            monoBehaviorEventUtility.onEnable.AddListener(UpdateContentContainerHeight);

            Signals.Get<MissionBriefingChangedSignal>().AddListener(OnMissionBriefingChanged);
            Signals.Get<MissionObjectivesJsonChangedSignal>().AddListener(OnObjectivesJsonChanged);

            // Start in list mode.
            entryContainer.SetActive(false);
            listContainer.SetActive(true);
        }

        private void OnDestroy()
        {
            briefingInputField.onEndEdit.RemoveListener(OnEditBriefing);
            changeButton.onClick.RemoveListener(OnChangeButton);
            cancelButton.onClick.RemoveListener(OnCancelButton);
            saveButton.onClick.RemoveListener(OnSaveButton);
            addButton.onClick.RemoveListener(OnAddButton);
            monoBehaviorEventUtility.onEnable.RemoveListener(UpdateContentContainerHeight);

            Signals.Get<MissionBriefingChangedSignal>().RemoveListener(OnMissionBriefingChanged);
            Signals.Get<MissionObjectivesJsonChangedSignal>().RemoveListener(OnObjectivesJsonChanged);
        }

        private void OnEditBriefing(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // Sent only when editing ends, not on every keystroke.
            Cue.CreateAndExecute("Mission.SetMissionBriefing", new { value = value }, assignedShip.Id);
        }

        private void OnMissionBriefingChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
                return;

            _pauseUiNotificationCueExecution = true;
            briefingInputField.text = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnChangeButton()
        {
            List<string> ids = new List<string>();

            foreach (var objective in objectives)
                ids.Add(objective.id);

            // Example: ids ["a", "b"] become "a; b" for editing; OnSaveButton splits this back
            // apart.
            objectiveInputField.text = string.Join("; ", ids);
            objectiveInputField.ActivateInputField();

            entryContainer.SetActive(true);
            listContainer.SetActive(false);
            UpdateContentContainerHeight();
        }

        private void OnCancelButton()
        {
            objectiveInputField.text = "";
            entryContainer.SetActive(false);
            listContainer.SetActive(true);
            UpdateContentContainerHeight();
        }

        private void OnSaveButton()
        {
            // Split on ';', trim, drop empties: "a; b;; c " gives ["a", "b", "c"]. The result is
            // an object array whose items become the JArray elements.
            var ids = objectiveInputField.text.Split(';')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Cast<object>()
                .ToArray();
            
            var idArray = new JArray(ids);

            // The local list is not changed; it is rebuilt when the objectives signal arrives.
            Cue.CreateAndExecute("Mission.SetObjectives", new { ids = idArray }, assignedShip.Id);

            objectiveInputField.text = "";
            entryContainer.SetActive(false);
            listContainer.SetActive(true);
            UpdateContentContainerHeight();
        }

        private void OnAddButton()
        {
            // Whatever is in the field is sent, then the field is cleared.
            Cue.CreateAndExecute("Mission.AddObjective",
                new { id = addInputField.text },
                assignedShip.Id
            );

            addInputField.text = "";
        }

        private void OnObjectivesJsonChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
                return;

            // Cleared first, so empty input, "[]" or a failed parse all leave no objectives shown.
            objectives.Clear();

            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, EmptyListJson))
            {
                if (JsonHelper.TryDeserializeObject<List<MissionObjective>>(value, out var deserialized) &&
                    deserialized != null)
                {
                    objectives.AddRange(deserialized);
                }
                else
                {
                    Debug.LogWarning("[FdMissionUi] Failed to deserialize mission objectives.");
                }
            }

            RefreshObjectiveUi();
        }

        private void RefreshObjectiveUi()
        {
            foreach (var item in missionObjectiveListItems)
                item.Hide();

            // Rows are capped at the pool size; extra objectives are not shown.
            var count = Mathf.Min(objectives.Count, missionObjectiveListItems.Count);

            for (var i = 0; i < count; i++)
                missionObjectiveListItems[i].Show(objectives[i], this);

            // Example: 3 objectives at 64 → (3 + 1) × 64 = 256.
            var height = (count + 1) * listItemLineHeight;
            // Width is kept; only the height changes, on both the rect and the layout element.
            listContainerRectTransform.sizeDelta = new Vector2(listContainerRectTransform.sizeDelta.x, height);
            listContainerLayoutElement.preferredHeight = height;

            UpdateContentContainerHeight();
        }

        private void UpdateContentContainerHeight()
        {
            var totalHeight = 0f;

            foreach (var layoutElement in contentContainerLayoutElements)
            {
                // Unassigned or destroyed entries are skipped.
                if (layoutElement == null || layoutElement.gameObject == null)
                    continue;

                // Uses the element's own active flag, so an element switched off by itself is left
                // out.
                if (!layoutElement.gameObject.activeSelf)
                    continue;

                totalHeight += layoutElement.preferredHeight;
            }

            var newRect = contentContainerRectTransform.rect;
            newRect.height = totalHeight;

            // sizeDelta gets the current rect width with the summed height.
            contentContainerRectTransform.sizeDelta = newRect.size;
        }
    }
}
