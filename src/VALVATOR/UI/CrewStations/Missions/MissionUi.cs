/*
 * Shows the assigned ship's mission briefing and objective list, taken from two global signals,
 * and ignores events for other ships. Objectives arrive as JSON, are parsed into the objectives
 * list and laid onto a fixed pool of list item UIs. For both the briefing and the objectives, the
 * first non-empty update only marks the content as loaded. Every later non-empty update asks the
 * station to flag this module's tab for attention.
 */
using System;
using System.Collections.Generic;
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Mission;
using VALVATOR.UI.CrewStations.Mission;
using EditorAttributes;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Missions
{
    public class MissionUi : MonoBehaviour, IMissionModuleSettingsConsumer
    {
        [SerializeField] private AssignedShip assignedShip;

        [SerializeField] private StationModuleCanvasUi moduleCanvasUi;

        [Header("Briefing")]
        [SerializeField] private GameObject briefingContainer;
        [SerializeField] private TextMeshProUGUI missionBriefing;

        [Header("Objectives")]
        [SerializeField] private GameObject objectivesContainer;
        [SerializeField] private List<MissionObjectiveListItemUi> objectiveListItemUis;

        /// <summary>
        /// Rebuilt from scratch on each objectives signal; stays empty when the JSON is blank,
        /// equals "[]" or fails to parse.
        /// </summary>
        [SerializeField, ReadOnly] private List<MissionObjective> objectives;

        /// <summary>
        /// Lets the empty-array payload skip the deserializer entirely.
        /// </summary>
        private const string EmptyListJson = "[]";

        /// <summary>
        /// Each flag is set by its first non-empty update, so the initial load never triggers the
        /// attention indicator.
        /// </summary>
        private bool _initialBriefingLoaded;
        private bool _initialObjectivesLoaded;

        private void Awake()
        {
            Signals.Get<MissionBriefingChangedSignal>().AddListener(OnMissionBriefingChanged);
            Signals.Get<MissionObjectivesJsonChangedSignal>().AddListener(OnObjectivesJsonChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<MissionBriefingChangedSignal>().RemoveListener(OnMissionBriefingChanged);
            Signals.Get<MissionObjectivesJsonChangedSignal>().RemoveListener(OnObjectivesJsonChanged);
        }

        private MissionModuleSettings _settings = new();

        public void Init(MissionModuleSettings settings)
        {
            _settings = settings ?? new MissionModuleSettings();
            _settings.Validate();
        }

        private void OnMissionBriefingChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // An empty or null briefing hides the container, clears the text and leaves
            // _initialBriefingLoaded unchanged, so it never counts as the initial load.
            briefingContainer.SetActive(!string.IsNullOrEmpty(value));

            if (string.IsNullOrEmpty(value))
            {
                missionBriefing.text = string.Empty;
                return;
            }

            missionBriefing.text = value.ToUpperInvariant();

            if (_initialBriefingLoaded)
            {
                Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>().Dispatch(moduleCanvasUi.ModuleIndex);
            }
            else
            {
                _initialBriefingLoaded = true;
            }
        }

        private void OnObjectivesJsonChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Cleared before parsing, so a failed parse shows no objectives rather than stale
            // ones.
            objectives.Clear();

            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, EmptyListJson))
            {
                // A failed parse and a null result are both treated as failure and logged.
                if (Template.Scripts.Utilities.JsonHelper.TryDeserializeObject<List<MissionObjective>>(value, out var parsedObjectives) && parsedObjectives != null)
                {
                    objectives.AddRange(parsedObjectives);
                }
                else
                {
                    Debug.LogWarning("[MissionUi] Failed to deserialize mission objectives.");
                }
            }

            RefreshObjectiveUi();
        }

        private void RefreshObjectiveUi()
        {
            objectivesContainer.SetActive(objectives.Count > 0);

            // All pooled items are hidden, then the first count are reused in order, so objectives
            // beyond the pool size are not shown. With 5 objectives and 3 items, only the first 3
            // appear.
            foreach (var objectiveUi in objectiveListItemUis)
            {
                objectiveUi.gameObject.SetActive(false);
            }

            var count = Mathf.Min(objectives.Count, objectiveListItemUis.Count);

            for (var i = 0; i < count; i++)
            {
                objectiveListItemUis[i].gameObject.SetActive(true);
                objectiveListItemUis[i].UpdateUi(objectives[i]);
            }

            // An empty list returns before the flag check, so clearing the objectives neither sets
            // the loaded flag nor requests attention.
            if (objectives.Count <= 0)
            {
                return;
            }

            if (_initialObjectivesLoaded)
            {
                Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>().Dispatch(moduleCanvasUi.ModuleIndex);
            }
            else
            {
                _initialObjectivesLoaded = true;
            }
        }
    }
}
