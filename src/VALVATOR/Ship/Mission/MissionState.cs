/*
 * Keeps one networked mission's briefing text and objective list on the server and mirrors them to
 * clients. Global signals carry command cues; each handler drops cues whose target Id is not this
 * instance's spawned object, parses the JSON payload and changes the server-side state. Every
 * change to the objective list re-serializes it into objectivesJson, and Mirror replicates that
 * string and the briefing, whose hooks re-broadcast the new values as signals keyed by the object
 * Id. Initialize validates the config and fills the briefing and list from its defaults. Save and
 * load requests copy the briefing and list out of or into this component.
 */
using System;
using System.Collections.Generic;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Mission;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;


namespace VALVATOR.Ship.Mission
{
    public partial class MissionState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id is the filter every handler checks, because all instances listen on the same
        /// global signals and must ignore cues meant for other missions.
        /// </summary>
        [SerializeField]
        private CoreTypes.IdentifiableObject spawnedObject;

        /// <summary>
        /// Server writes replicate to clients, where the hook forwards the new text as a
        /// MissionBriefingChangedSignal.
        /// </summary>
        [SyncVar(hook = nameof(MissionBriefingChangedHook))]
        [SerializeField] private string missionBriefing;

        /// <summary>
        /// Server-side working list; clients see objectives only through the serialized
        /// objectivesJson string.
        /// </summary>
        [Space(10)]
        [SerializeField] private List<MissionObjective> objectives;
        /// <summary>
        /// Starts as the empty-array JSON so listeners can parse it before any objectives exist.
        /// </summary>
        [SyncVar(hook = nameof(ObjectivesJsonChangedHook))]
        [SerializeField]
        [ReadOnly]
        [TextArea(2, 8)]
        private string objectivesJson = EmptyObjectiveListJson;

        private MissionConfig _settings;
        
        private const string EmptyObjectiveListJson = "[]";

        /// <summary>
        /// Each listener added here has a matching removal in OnDestroy, so a destroyed instance
        /// stops receiving signals.
        /// </summary>
        private void Awake()
        {
            Signals.Get<SetMissionBriefingCommandSignal>().AddListener(CmdSetMissionBriefing);
            Signals.Get<SetMissionObjectivesCommandSignal>().AddListener(CmdSetMissionObjectives);
            Signals.Get<AddMissionObjectiveCommandSignal>().AddListener(CmdAddMissionObjective);
            Signals.Get<RemoveMissionObjectiveCommandSignal>().AddListener(CmdRemoveMissionObjective);
            Signals.Get<UpdateMissionObjectiveStatusCommandSignal>().AddListener(CmdUpdateObjectiveStatus);

            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);

            Signals.Get<RequestSaveMissionDataSignal>().AddListener(OnSaveMissionDataRequested);
            Signals.Get<RequestLoadMissionDataSignal>().AddListener(OnLoadMissionDataRequested);
            
        }

        private void OnDestroy()
        {
            Signals.Get<SetMissionBriefingCommandSignal>().RemoveListener(CmdSetMissionBriefing);
            Signals.Get<SetMissionObjectivesCommandSignal>().RemoveListener(CmdSetMissionObjectives);
            Signals.Get<AddMissionObjectiveCommandSignal>().RemoveListener(CmdAddMissionObjective);
            Signals.Get<RemoveMissionObjectiveCommandSignal>().RemoveListener(CmdRemoveMissionObjective);
            Signals.Get<UpdateMissionObjectiveStatusCommandSignal>().RemoveListener(CmdUpdateObjectiveStatus);

            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);

            Signals.Get<RequestSaveMissionDataSignal>().RemoveListener(OnSaveMissionDataRequested);
            Signals.Get<RequestLoadMissionDataSignal>().RemoveListener(OnLoadMissionDataRequested);
        }
        
        /// <summary>
        /// Re-fires both hooks with the current values so listeners that subscribed late still get
        /// the present state; old and new are passed the same because neither hook reads oldValue.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            MissionBriefingChangedHook(missionBriefing, missionBriefing);
            ObjectivesJsonChangedHook(objectivesJson, objectivesJson);
            
        }
        
        #region Server
        
        /// <summary>
        /// Validate runs before the defaults are read, and the default ids are copied into a new
        /// list, so later edits do not touch the config.
        /// </summary>
        [Server]
        public void Initialize(MissionConfig config)
        {
            _settings = config;
            _settings.Validate();
            
            SetMissionBriefing(_settings.defaultBriefing);
            SetMissionObjectives(_settings.defaultObjectives.AsValueEnumerable().ToList());
        }

        [Server]
        private void SetMissionBriefing(string value)
        {
            missionBriefing = value;
        }

        /// <summary>
        /// Any client may send this, with or without authority. A payload that does not parse is
        /// logged and leaves the briefing unchanged.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMissionBriefing(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringValueCue cueData))
            {
                SetMissionBriefing(cueData.value);
                return;
            }
            
            Debug.LogError("[MissionState] Failed to parse Set Mission Description cue: " + data);
        }

        private void MissionBriefingChangedHook(string oldValue, string newValue)
        {
            Signals.Get<MissionBriefingChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Replaces the whole list and resets every objective to InProgress. Unlike
        /// AddMissionObjective it does not check duplicates, so ids ["a", "a"] give two entries.
        /// </summary>
        [Server]
        private void SetMissionObjectives(List<string> ids)
        {
            objectives = new List<MissionObjective>();
            foreach (string id in ids)
            {
                MissionObjective objective = new()
                {
                    id = id,
                    status = MissionObjectiveStatus.InProgress
                };
                objectives.Add(objective);
            }
            
            UpdateObjectivesJson();
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetMissionObjectives(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out SetMissionObjectivesCue cueData))
            {
                SetMissionObjectives(cueData.ids);
                return;
            }
            
            Debug.LogError("[MissionState] Failed to parse Set Mission Objectives cue: " + data);
        }

        [Server]
        private void AddMissionObjective(string id)
        {
            // The comparison ignores case, so adding "Reactor" when "reactor" exists is rejected.
            if (objectives.Exists(o => o.id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            {
                Debug.LogError("[MissionState] Failed to add objective: \"" + id + "\" already exists.");
                return;
            }
            
            MissionObjective objective = new()
            {
                id = id,
                status = MissionObjectiveStatus.InProgress,
            };
            
            objectives.Add(objective);
            UpdateObjectivesJson();
        }
        
        [Command(requiresAuthority = false)]
        private void CmdAddMissionObjective(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringIdCue cueData))
            {
                AddMissionObjective(cueData.id);
                return;
            }

            Debug.LogError("[MissionState] Failed to parse Add Mission Objective cue: " + data);
        }

        [Server]
        private void RemoveMissionObjective(string id)
        {
            // Find returns the first case-insensitive match, so only one entry is removed even if
            // duplicates exist.
            MissionObjective objective = objectives.Find(o => o.id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (objective == null)
            {
                Debug.LogError("[MissionState] Failed to remove objective: \"" + id + "\" not found.");
                return;
            }
            
            objectives.Remove(objective);
            UpdateObjectivesJson();
        }
        
        [Command(requiresAuthority = false)]
        private void CmdRemoveMissionObjective(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringIdCue cueData))
            {
                RemoveMissionObjective(cueData.id);
                return;
            }
            
            Debug.LogError("[MissionState] Failed to parse Remove Mission Objective cue: " + data);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdUpdateObjectiveStatus(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out UpdateObjectiveStatusCue cue))
            {
                // This match is exact and case-sensitive, unlike add and remove: "REACTOR" will
                // not find "reactor".
                MissionObjective objective = objectives.Find(o => o.id == cue.id);
                if (objective == null)
                {
                    Debug.LogError("[MissionState] Failed to update objective status: Objective \"" + cue.id + "\" not found.");
                    return;
                }

                // TryParse ignores case, so "completed" parses, and it also accepts numeric
                // strings such as "42"; IsDefined rejects numbers that name no enum member.
                if (Enum.TryParse(cue.status, true, out MissionObjectiveStatus status) && Enum.IsDefined(typeof(MissionObjectiveStatus), status))
                {
                    // The objective is changed in place, so the JSON must be rebuilt; clients
                    // never see the edit otherwise.
                    objective.status = status;
                    UpdateObjectivesJson();
                    return;
                }
                
                Debug.LogError("[MissionState] Failed to update objective status: Invalid status \"" + cue.status + "\".");
                return;
            }
            
            Debug.LogError("[MissionState] Failed to parse Set Mission Objectives cue: " + data);
        }

        [Server]
        private void UpdateObjectivesJson()
        {
            // Only reassigning the synced string sends anything to clients; in-place edits to
            // objectives stay server-only until this runs.
            objectivesJson = SerializeObjectives(objectives);
        }

        private void ObjectivesJsonChangedHook(string oldValue, string newValue)
        {
            Signals.Get<MissionObjectivesJsonChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// A null or empty list and a failed or blank serialization all return "[]", so clients
        /// always receive a parseable array.
        /// </summary>
        private static string SerializeObjectives(List<MissionObjective> tasks)
        {
            if (tasks == null || tasks.Count == 0) return EmptyObjectiveListJson;

            if (!JsonHelper.TrySerializeObject(tasks, out string json) ||
                string.IsNullOrWhiteSpace(json))
            {
                return EmptyObjectiveListJson;
            }

            return json;
        }
        #endregion

        #region Saving/Loading
        /// <summary>
        /// The caller receives the data through the callback instead of a return value, because the
        /// request arrives as a signal.
        /// </summary>
        private void OnSaveMissionDataRequested(Action<MissionSaveData> callback)
        {
            MissionSaveData data = new()
            {
                missionBriefing = missionBriefing,
                objectives = objectives,
            };
        
            callback(data);
        }
        
        /// <summary>
        /// Only the server applies loaded data, and only when the options ask for mission state.
        /// Assigning the briefing replicates it, and the JSON rebuild pushes the loaded objectives
        /// to clients.
        /// </summary>
        private void OnLoadMissionDataRequested(MissionSaveData data, LoadSnapshotOptions options)
        {
            if (!isServer) return;
            if (!options.mission) return;

            missionBriefing = data.missionBriefing;
            objectives = data.objectives;
            UpdateObjectivesJson();
        }
        #endregion

        /// <summary>
        /// Payload for CmdSetMissionObjectives. A newly constructed cue holds an empty id list, so
        /// it sets no objectives.
        /// </summary>
        [Serializable]
        public class SetMissionObjectivesCue
        {
            public List<string> ids = new List<string>();
        }

        /// <summary>
        /// Payload for CmdUpdateObjectiveStatus. The status arrives as text and is parsed into
        /// MissionObjectiveStatus, ignoring case.
        /// </summary>
        [Serializable]
        public class UpdateObjectiveStatusCue
        {
            public string id;
            public string status;
        }
    }
}
