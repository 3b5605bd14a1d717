/*
 * Runs a networked Control Center on Mirror. The server keeps gizmo state for each station that
 * has a Control Center module. When a Special Procedure starts, it plans a shuffled task list for
 * the logged-in stations and works through it front to back as slider, switch, button and
 * key-press reports arrive. Script signals reach the server through Commands that any client may
 * call, and each handler filters by the spawned object's id. Title, progress, task JSON and
 * current index are SyncVars whose hooks republish them as local signals. Sprite requests are
 * resolved on the server and sent only to the requesting client, which matches each transfer to a
 * UI slot by requester id.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Ship.CrewStations;
using deVoid.Utils;
using Mirror;
using PrimeTween;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Ship.Alerts
{
    public partial class ControlCenterState : NetworkBehaviour
    {
        /// <summary>
        /// Matched case-insensitively against module ids in TryGetControlCenterModule; only
        /// stations carrying a module with this id get an entry in stationStatuses.
        /// </summary>
        private const string ControlCenterModuleId = "ControlCenter";
        private const string DefaultProcedureTitle = "Special Procedure";
        /// <summary>
        /// Written to tasksJson whenever no procedure is running or serialization fails, so
        /// listeners receive a valid empty JSON array rather than null or blank text.
        /// </summary>
        private const string EmptyTaskListJson = "[]";

        /// <summary>
        /// Sends sprites to one client per request; its completion event, subscribed in Awake,
        /// drives OnSpriteTransferCompleted on the receiving side.
        /// </summary>
        [Header("Sprites")]
        [SerializeField] private ChunkedSpriteTransferer spriteTransferer;
        /// <summary>
        /// Its Id travels with every incoming command signal and every outgoing change signal, so
        /// one Control Center ignores traffic meant for another.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private CrewStationState crewStationState;
        /// <summary>
        /// Per-station login flags keyed by station name; only stations marked true here accept
        /// gizmo updates or receive tasks when a procedure is planned.
        /// </summary>
        [SerializeField] private SyncDictionaryBool loggedInDictionary;

        /// <summary>
        /// Title of the running procedure, or empty when idle; set only on the server and
        /// republished by its hook.
        /// </summary>
        [SerializeField] [ReadOnly] [SyncVar(hook = nameof(SpecialProcedureChangedHook))] private string specialProcedure;
        /// <summary>
        /// Fraction of planned tasks completed, from 0 to 1, written only by UpdateProgress.
        /// </summary>
        [SerializeField] [ReadOnly] [SyncVar(hook = nameof(ProgressChangedHook))] private float progress;
        /// <summary>
        /// JSON array of the planned tasks in the order they must be done, published once per
        /// procedure start and reset to the empty list on clear.
        /// </summary>
        [SerializeField] [ReadOnly] [TextArea(2, 8)] [SyncVar(hook = nameof(TasksChangedHook))] private string tasksJson = EmptyTaskListJson;
        /// <summary>
        /// Index of the next task to do, which equals the number of completed tasks; it reaches the
        /// task count when the procedure completes.
        /// </summary>
        [SerializeField] [ReadOnly] [SyncVar(hook = nameof(CurrentTaskIndexChangedHook))] private int currentTaskIndex;
        /// <summary>
        /// Each path and sprite pair records the last path resolved on the server and the last
        /// sprite received for that slot on the receiving side, for inspection.
        /// </summary>
        [SerializeField] [ReadOnly] private string buttonASpritePath;
        [SerializeField] [ReadOnly] private Sprite buttonAReceivedSprite;
        [SerializeField] [ReadOnly] private string buttonBSpritePath;
        [SerializeField] [ReadOnly] private Sprite buttonBReceivedSprite;
        [SerializeField] [ReadOnly] private string systemImageSpritePath;
        [SerializeField] [ReadOnly] private Sprite systemImageReceivedSprite;

        /// <summary>
        /// Live gizmo values and validated settings per station name, filled by Initialize and kept
        /// on the server only; task planning and task matching both read it.
        /// </summary>
        [Space(10f)]
        [SerializeField] private SerializedDictionary<string, ControlCenterStationStatus> stationStatuses = new();

        /// <summary>
        /// Tasks in the order they must be done; _completedTaskCount marks how many have been
        /// finished from the front.
        /// </summary>
        private readonly List<ControlCenterProcedureTask> _plannedTasks = new();
        /// <summary>
        /// Maps requester id to the slot it asked for, on the side that receives transfers; filled
        /// by the register TargetRpc and drained on completion, failure or destroy.
        /// </summary>
        private readonly Dictionary<Guid, ControlCenterSpriteType> _pendingSpriteTypes = new();
        /// <summary>
        /// Task count fixed when the procedure starts; progress and completion are measured against
        /// this value.
        /// </summary>
        private int _plannedTaskCount;
        /// <summary>
        /// Tasks done from the front of _plannedTasks, including tasks skipped by Assist; never
        /// allowed past the list length by the callers.
        /// </summary>
        private int _completedTaskCount;
        /// <summary>
        /// Cue card fired after the completion delay, just before the state is cleared; empty or
        /// null means no resting cue is fired.
        /// </summary>
        private string _cueCardId;
        /// <summary>
        /// True from a successful start until completion or clear; gates Assist and makes a
        /// repeated CompleteSpecialProcedure call a no-op.
        /// </summary>
        private bool _inProgress;
        /// <summary>
        /// Delay that clears a finished procedure; stopped when a new procedure starts so the
        /// pending clear cannot wipe the new one.
        /// </summary>
        private Tween _completionTween;

        /// <summary>
        /// Seconds the finished state stays visible (progress 1, index at the end) before the
        /// resting cue and reset.
        /// </summary>
        private const float CompletionTweenDuration = 2f;

        /// <summary>
        /// Sprite slots a request can fill; request cues name them as strings, parsed
        /// case-insensitively in CmdRequestSprite.
        /// </summary>
        private enum ControlCenterSpriteType : byte
        {
            ButtonA = 0,
            ButtonB = 1,
            SystemImage = 2
        }

        /// <summary>
        /// Subscribes to the transferer's completion event and to the scripting command signals;
        /// OnDestroy removes each of these, so the two lists must be kept in step when a signal is
        /// added.
        /// </summary>
        private void Awake()
        {
            spriteTransferer.OnTransferCompleted += OnSpriteTransferCompleted;
            // Signals from scripting use object ID to correlate scripting with Control Center instance since there can be multiple Control Centers instantiated.
            Signals.Get<StartSpecialProcedureCommandSignal>().AddListener(CmdStartSpecialProcedure);
            Signals.Get<AssistSpecialProcedureCommandSignal>().AddListener(CmdAssistSpecialProcedure);
            Signals.Get<CancelSpecialProcedureCommandSignal>().AddListener(CmdCancelSpecialProcedure);
            Signals.Get<CompleteSpecialProcedureCommandSignal>().AddListener(CmdCompleteSpecialProcedure);
            Signals.Get<SetControlCenterGizmoStateCommandSignal>().AddListener(CmdSetControlCenterGizmoState);
            Signals.Get<RequestControlCenterSpriteCommandSignal>().AddListener(CmdRequestSprite);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        private void OnDestroy()
        {
            // Clearing the map drops registrations whose transfers had not finished, so no late
            // completion can be matched after destroy.
            spriteTransferer.OnTransferCompleted -= OnSpriteTransferCompleted;
            _pendingSpriteTypes.Clear();

            Signals.Get<StartSpecialProcedureCommandSignal>().RemoveListener(CmdStartSpecialProcedure);
            Signals.Get<AssistSpecialProcedureCommandSignal>().RemoveListener(CmdAssistSpecialProcedure);
            Signals.Get<CancelSpecialProcedureCommandSignal>().RemoveListener(CmdCancelSpecialProcedure);
            Signals.Get<CompleteSpecialProcedureCommandSignal>().RemoveListener(CmdCompleteSpecialProcedure);
            Signals.Get<SetControlCenterGizmoStateCommandSignal>().RemoveListener(CmdSetControlCenterGizmoState);
            Signals.Get<RequestControlCenterSpriteCommandSignal>().RemoveListener(CmdRequestSprite);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        /// <summary>
        /// Replays all four SyncVar hooks with the current value as both old and new, so listeners
        /// that subscribed after the last change still receive the present state.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            // Only refresh hooks for the targeted GameObject
            if (spawnedObject.Id != targetObjectId) return;

            SpecialProcedureChangedHook(specialProcedure, specialProcedure);
            ProgressChangedHook(progress, progress);
            TasksChangedHook(tasksJson, tasksJson);
            CurrentTaskIndexChangedHook(currentTaskIndex, currentTaskIndex);
        }

        /// <summary>
        /// Server-only reset and rebuild of the station table. For example, given stations Helm
        /// (with a ControlCenter module) and Galley (without), only Helm gets an entry, with all
        /// sliders at 0 and both switches off. Must run before any procedure or gizmo update,
        /// because both read the table it fills.
        /// </summary>
        [Server]
        public void Initialize(ControlCenterConfig controlCenterConfig, List<CrewStationConfig> stations)
        {
            // Every [Server] method here opens with this guard: off the server it logs a warning
            // and returns the default value without touching any state.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::Initialize(VALVATOR.Config.ControlCenterConfig,System.Collections.Generic.List`1<VALVATOR.Config.CrewStations.CrewStationConfig>)' called when server was not active");
                return;
            }

            // ControlCenterConfig is currently unused, but we validate and normalize it before initializing the station settings.
            controlCenterConfig ??= new ControlCenterConfig();

            controlCenterConfig.Validate();

            // Procedure state is cleared before the station list is checked, so a null list still
            // leaves the component idle with an empty table.
            stationStatuses.Clear();
            _plannedTasks.Clear();
            _plannedTaskCount = 0;
            _completedTaskCount = 0;
            specialProcedure = string.Empty;
            progress = 0f;
            tasksJson = EmptyTaskListJson;
            currentTaskIndex = 0;

            if (stations == null)
            {
                Debug.LogWarning("[ControlCenterState] No crew stations were provided during initialization.");
                return;
            }

            foreach (var station in stations)
            {
                // Stations without a usable name are skipped because the name is the key for both
                // the status table and the login dictionary.
                if (station == null || string.IsNullOrWhiteSpace(station.name))
                {
                    Debug.LogWarning("[ControlCenterState] Skipping Control Center initialization for a crew station with no name.");
                    continue;
                }

                if (TryGetControlCenterModule(station, out var controlModule))
                {
                    // Missing module settings fall back to defaults, and Validate runs so later
                    // reads of slider, switch, button and key settings see a normalized object.
                    var moduleSettings = controlModule.GetSettings<ControlCenterModuleSettings>() ?? new ControlCenterModuleSettings();
                    moduleSettings.Validate();

                    // Assigning through the indexer means a repeated station name replaces the
                    // earlier entry instead of throwing.
                    stationStatuses[station.name] = new ControlCenterStationStatus
                    {
                        settings = moduleSettings,
                        sliderAValue = 0,
                        sliderBValue = 0,
                        sliderCValue = 0,
                        flipSwitchAValue = false,
                        flipSwitchBValue = false
                    };
                }
            }
        }

        /// <summary>
        /// Validates the request, plans tasks for the logged-in stations, then publishes the new
        /// procedure. Each rejection calls ClearSpecialProcedure, so a rejected start also ends any
        /// procedure that was running.
        /// </summary>
        [Server]
        private void StartSpecialProcedure(string title, int tasksPerCrew, string cueCardId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::StartSpecialProcedure(System.String,System.Int32,System.String)' called when server was not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                Debug.LogWarning("[ControlCenterState] Ignoring Special Procedure with an empty title.");
                ClearSpecialProcedure();
                return;
            }

            if (tasksPerCrew <= 0)
            {
                Debug.LogWarning($"[ControlCenterState] Ignoring Special Procedure '{title}' because TasksPerCrew must be greater than zero.");
                ClearSpecialProcedure();
                return;
            }

            // Only stations that are both configured and logged in take part; with 3 configured, 2
            // logged in and tasksPerCrew 3, up to 6 tasks are planned.
            var loggedInStations = GetLoggedInControlCenterStations();
            var loggedInStationCount = loggedInStations.Count;

            if (loggedInStationCount == 0)
            {
                Debug.LogWarning($"[ControlCenterState] Ignoring Special Procedure '{title}' because no logged-in Control Center stations are available.");
                ClearSpecialProcedure();
                return;
            }

            // The plan can hold fewer than stations × tasksPerCrew tasks when a station runs out
            // of options; only a completely empty plan aborts the start.
            var plannedTasks = GeneratePlannedTasks(loggedInStations, tasksPerCrew);
            if (plannedTasks.Count == 0)
            {
                Debug.LogWarning($"[ControlCenterState] Failed to generate tasks for Special Procedure '{title}'.");
                ClearSpecialProcedure();
                return;
            }

            // Stored now and read by the completion delay, so it names the resting cue card for
            // this procedure.
            _cueCardId = cueCardId;
            // Trigger the start cue card.
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new TriggerCueOrCueCardByIdData { id = "SpecialProcedureStarted" },
                spawnedObject.Id);

            // Cancel any in progress completion end state transitions.
            _completionTween.Stop();
            _inProgress = true;

            // The planned list is copied into the field; counts are set from the copy so progress
            // and completion match what clients receive.
            _plannedTasks.Clear();
            _plannedTasks.AddRange(plannedTasks);

            _plannedTaskCount = _plannedTasks.Count;
            _completedTaskCount = 0;

            specialProcedure = string.IsNullOrWhiteSpace(title) ? DefaultProcedureTitle : title.Trim();
            // The list is published once here; afterwards clients follow the procedure through
            // currentTaskIndex and progress rather than a changed list.
            tasksJson = SerializeTasks(_plannedTasks);
            currentTaskIndex = 0;
            // Progress starts at 0; TryCompletePendingTasks then checks the head task against the
            // current gizmo values and republishes the index and progress.
            UpdateProgress();
            TryCompletePendingTasks();

            Debug.Log(
                $"[ControlCenterState] Started Special Procedure '{specialProcedure}' with {_plannedTaskCount} task(s) across {loggedInStationCount} Control Center station(s).");
        }

        /// <summary>
        /// Any client may call this Command. The data must parse as a StartSpecialProcedureCue; a
        /// parse failure only logs and leaves any running procedure as it was, unlike the
        /// validation failures inside StartSpecialProcedure.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdStartSpecialProcedure(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject<StartSpecialProcedureCue>(data, out var cue))
            {
                StartSpecialProcedure(cue.title, cue.tasksPerCrew, cue.cueCardId);
                return;
            }

            Debug.LogError($"[ControlCenterState] Failed to parse Start Special Procedure cue: {data}");
        }

        /// <summary>
        /// Counts the head task as done without checking its gizmo, then lets
        /// TryCompletePendingTasks complete any following tasks that are already satisfied. For
        /// example, with 4 tasks and 3 done, one assist brings the count to 4 and completes the
        /// procedure.
        /// </summary>
        [Server]
        private void AssistSpecialProcedure()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::AssistSpecialProcedure()' called when server was not active");
                return;
            }

            if (!_inProgress)
            {
                Debug.LogWarning("[ControlCenterState] Cannot assist Special Procedure because no procedure is currently in progress.");
                return;
            }

            // Once every task is counted, further assists do nothing, which keeps
            // _completedTaskCount within the list.
            if (_plannedTasks.Count == 0 || _completedTaskCount >= _plannedTasks.Count) return;

            _completedTaskCount++;
            TryCompletePendingTasks();
        }

        /// <summary>
        /// The data payload is not read; the object id alone selects which Control Center advances.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdAssistSpecialProcedure(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            AssistSpecialProcedure();
        }

        /// <summary>
        /// Fires the cancellation cue card and clears at once, with no delay and no resting cue
        /// card; it runs whether or not a procedure is in progress.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdCancelSpecialProcedure(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Trigger the cancellation cue card.
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new TriggerCueOrCueCardByIdData { id = "SpecialProcedureCanceled" },
                spawnedObject.Id);
            ClearSpecialProcedure();
        }

        /// <summary>
        /// Marks every task done, fires the completion cue card, then after CompletionTweenDuration
        /// fires the stored resting cue card and clears. It is reached by a script command or when
        /// the last task is satisfied; the _inProgress check makes a second call during the delay a
        /// no-op.
        /// </summary>
        [Server]
        private void CompleteSpecialProcedure()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::CompleteSpecialProcedure()' called when server was not active");
                return;
            }

            if (!_inProgress) return;

            _inProgress = false;

            Debug.Log($"[ControlCenterState] Completed Special Procedure '{specialProcedure}'.");

            // Forcing both counters to the planned total sets progress to 1 and moves the index
            // past the last task, even when a command completes the procedure with tasks still
            // open.
            _completedTaskCount = _plannedTaskCount;
            currentTaskIndex = _plannedTaskCount;
            UpdateProgress();

            // Trigger the completion cue card.
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new TriggerCueOrCueCardByIdData { id = "SpecialProcedureCompleted" }, spawnedObject.Id);

            // The delayed callback reads _cueCardId and calls ClearSpecialProcedure when it fires,
            // not when it is scheduled; stopping this tween in StartSpecialProcedure is what keeps
            // it from clearing a newer procedure.
            _completionTween = Tween.Delay(CompletionTweenDuration).OnComplete(() =>
            {
                // Cue the resting station name.
                if (!string.IsNullOrEmpty(_cueCardId))
                {
                    Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new TriggerCueOrCueCardByIdData { id = _cueCardId },
                        spawnedObject.Id);
                }

                ClearSpecialProcedure();
            });
        }

        [Command(requiresAuthority = false)]
        private void CmdCompleteSpecialProcedure(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            CompleteSpecialProcedure();
        }

        /// <summary>
        /// Like the other three hooks, this dispatches the new value together with the object id,
        /// so UI listeners can ignore other Control Centers.
        /// </summary>
        private void SpecialProcedureChangedHook(string oldValue, string newValue)
        {
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Applies one reported gizmo change from a station. The cue is dropped in this order when
        /// the JSON does not parse, the station is blank, the station is not logged in, or the
        /// gizmo type is unknown.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetControlCenterGizmoState(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (!JsonHelper.TryDeserializeObject<SetControlCenterGizmoStateCue>(data, out var cue))
            {
                Debug.LogError($"[ControlCenterState] Failed to parse Control Center gizmo update cue: {data}");
                return;
            }

            if (string.IsNullOrWhiteSpace(cue.station))
            {
                Debug.LogWarning("[ControlCenterState] Ignoring Control Center gizmo update because no station name was provided.");
                return;
            }

            // A station that is missing from the login dictionary is treated the same as a
            // logged-out one.
            if (!loggedInDictionary.TryGet(cue.station, out var isLoggedIn) || !isLoggedIn)
            {
                Debug.LogWarning($"[ControlCenterState] Ignoring gizmo update because {cue.station} is not logged in.");
                return;
            }

            // Enum.TryParse also accepts numeric strings such as "42", so IsDefined rejects
            // numbers that name no member; names are matched ignoring case.
            if (!Enum.TryParse(cue.gizmoType, true, out GizmoType gizmoType) ||
                !Enum.IsDefined(typeof(GizmoType), gizmoType))
            {
                Debug.LogWarning($"[ControlCenterState] Ignoring unknown gizmo type '{cue.gizmoType}' for station '{cue.station}'.");
                return;
            }

            switch (gizmoType)
            {
                // Slider values arrive unclamped; each slider handler clamps them to that slider's
                // configured range.
                case GizmoType.SliderA:
                    OnSliderAValueChanged(cue.station, cue.sliderValue);
                    break;
                case GizmoType.SliderB:
                    OnSliderBValueChanged(cue.station, cue.sliderValue);
                    break;
                case GizmoType.SliderC:
                    OnSliderCValueChanged(cue.station, cue.sliderValue);
                    break;
                case GizmoType.FlipSwitchA:
                    OnFlipSwitchAValueChanged(cue.station, cue.switchValue);
                    break;
                case GizmoType.FlipSwitchB:
                    OnFlipSwitchBValueChanged(cue.station, cue.switchValue);
                    break;
                // Buttons and key presses are events rather than state: they are passed into one
                // round of task matching instead of being stored.
                case GizmoType.ButtonA:
                    OnButtonPressed(cue.station, GizmoType.ButtonA);
                    break;
                case GizmoType.ButtonB:
                    OnButtonPressed(cue.station, GizmoType.ButtonB);
                    break;
                case GizmoType.KeyPress:
                    // A key press without an id could never match a task, so it is logged and
                    // dropped.
                    if (!string.IsNullOrWhiteSpace(cue.keyPressId))
                    {
                        OnKeyPressReceived(cue.station, cue.keyPressId);
                        break;
                    }

                    Debug.LogWarning($"[ControlCenterState] KeyPress event missing keyPressId for station '{cue.station}'.");
                    break;
                default:
                    Debug.LogWarning($"[ControlCenterState] Unhandled gizmo type '{gizmoType}' for station '{cue.station}'.");
                    break;
            }
        }

        /// <summary>
        /// Resolves a sprite request on the server and answers only the calling client. Mirror
        /// fills sender with the caller's connection; when it is null there is no client to answer,
        /// so the request is dropped. The reply arrives later through OnSpriteReceivedForTarget and
        /// the sprite transferer.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestSprite(int targetObjectId, string data, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId) return;
            if (sender == null) return;

            RequestControlCenterSpriteCue cue;

            if (!JsonHelper.TryDeserializeObject<RequestControlCenterSpriteCue>(data, out cue))
            {
                Debug.LogError($"[ControlCenterState] Failed to parse Control Center sprite request cue: {data}");
                return;
            }

            // The requester id must be a non-empty GUID because it keys the client's pending map
            // and is carried with the transfer.
            if (!Guid.TryParse(cue.requesterId, out var requesterId) || requesterId == Guid.Empty)
            {
                Debug.LogWarning($"[ControlCenterState] Ignoring button sprite request because requester id '{cue.requesterId}' is invalid.");
                return;
            }

            if (!Enum.TryParse(cue.spriteType, true, out ControlCenterSpriteType spriteType) ||
                !Enum.IsDefined(typeof(ControlCenterSpriteType), spriteType))
            {
                Debug.LogWarning($"[ControlCenterState] Ignoring Control Center sprite request because sprite type '{cue.spriteType}' is invalid.");
                return;
            }

            // Resolution fails for an unknown station or a blank path; nothing is registered on
            // the client in that case.
            if (!TryResolveSpriteRequest(cue.station, spriteType, out var spritePath)) return;

            // Register the requester before requesting the sprite from the station, so a fast station reply cannot arrive before the target recipient is registered.
            TargetRegisterSpriteRequester(sender, requesterId, spriteType);

            // The callback may run later; it captures this sender and requester id so the reply
            // reaches the same client and slot even if other requests follow.
            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(spritePath, sprite => { OnSpriteReceivedForTarget(sender, requesterId, sprite); });
        }

        /// <summary>
        /// Runs when the crew station supplies the requested sprite. A null sprite unregisters the
        /// requester on that client so its pending entry is removed; otherwise the transfer starts
        /// and is not awaited.
        /// </summary>
        [Server]
        private void OnSpriteReceivedForTarget(NetworkConnectionToClient target, Guid requesterId, Sprite sprite)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnSpriteReceivedForTarget(Mirror.NetworkConnectionToClient,System.Guid,UnityEngine.Sprite)' called when server was not active");
                return;
            }

            if (target == null) return;

            if (sprite == null)
            {
                TargetUnregisterSpriteRequester(target, requesterId);
                return;
            }

            // Forget starts the UniTask without awaiting it; the requester id sent with the
            // transfer is what OnSpriteTransferCompleted uses to pick the slot.
            spriteTransferer.SendSpriteToTargetForRequester(target, sprite, requesterId).Forget();
        }

        /// <summary>
        /// As a TargetRpc this runs only on the client that owns the target connection, where the
        /// pending map is filled.
        /// </summary>
        [TargetRpc]
        private void TargetRegisterSpriteRequester(NetworkConnectionToClient target, Guid requesterId,
            ControlCenterSpriteType spriteType)
        {
            // Remember which Control Center UI should receive the transfer when it completes. Multiple buttons may request sprites in quick succession, so this is keyed by requester id rather than being a single pending value. Prevents race conditions that result in the same sprite being replicated to both buttons.
            _pendingSpriteTypes[requesterId] = spriteType;
        }

        /// <summary>
        /// Removes the registration on the requesting client when no sprite is available, so a
        /// later transfer for that id is not matched.
        /// </summary>
        [TargetRpc]
        private void TargetUnregisterSpriteRequester(NetworkConnectionToClient target, Guid requesterId)
        {
            _pendingSpriteTypes.Remove(requesterId);
        }

        /// <summary>
        /// On the receiving side, matches a finished transfer to its slot by requester id, stores
        /// the sprite in that slot's field and dispatches a change signal that carries the
        /// requester id, so only the UI element that asked updates. Transfers with no registration
        /// are logged and dropped.
        /// </summary>
        private void OnSpriteTransferCompleted(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning($"[ControlCenterState] Received null Control Center sprite transfer {transferId}.");
                return;
            }

            if (!_pendingSpriteTypes.TryGetValue(requesterId, out var spriteType))
            {
                Debug.LogWarning($"[ControlCenterState] Received completed Control Center sprite transfer {transferId} for requester {requesterId} with no registered type.");
                return;
            }

            // Removed before dispatching, so each registration serves one transfer; a repeated
            // request has to register again.
            _pendingSpriteTypes.Remove(requesterId);

            switch (spriteType)
            {
                case ControlCenterSpriteType.ButtonA:
                    buttonAReceivedSprite = sprite;
                    break;
                case ControlCenterSpriteType.ButtonB:
                    buttonBReceivedSprite = sprite;
                    break;
                case ControlCenterSpriteType.SystemImage:
                    systemImageReceivedSprite = sprite;
                    break;
            }

            Signals.Get<ControlCenterSpriteChangedSignal>().Dispatch(spawnedObject.Id, requesterId, sprite);
        }

        /// <summary>
        /// Maps a station and slot to its configured sprite path and records that path in the
        /// matching inspector field. Returns false with a null path when the station name is blank,
        /// the station has no Control Center entry, or the slot has no path configured.
        /// </summary>
        [Server]
        private bool TryResolveSpriteRequest(string stationName, ControlCenterSpriteType spriteType,
            out string spritePath)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean VALVATOR.Ship.Alerts.ControlCenterState::TryResolveSpriteRequest(System.String,VALVATOR.Ship.Alerts.ControlCenterState/ControlCenterSpriteType,System.String&)' called when server was not active");
                spritePath = default;
                return default;
            }

            spritePath = null;

            if (string.IsNullOrWhiteSpace(stationName))
            {
                Debug.LogWarning(
                    "[ControlCenterState] Ignoring button sprite request because no station name was provided.");
                return false;
            }

            if (!stationStatuses.TryGetValue(stationName, out var status) || status == null)
            {
                Debug.LogWarning(
                    $"[ControlCenterState] Ignoring button sprite request because station '{stationName}' is not configured for Control Center.");
                return false;
            }

            // Reading through GetValidatedSettings gives a non-null, validated settings object,
            // creating defaults for a station that had none.
            var settings = GetValidatedSettings(status);

            switch (spriteType)
            {
                case ControlCenterSpriteType.ButtonA:
                {
                    // Button settings may be null, which leaves the path null so the blank-path
                    // check below rejects it.
                    spritePath = settings.buttonA?.spritePath;
                    buttonASpritePath = spritePath;
                    break;
                }
                case ControlCenterSpriteType.ButtonB:
                {
                    spritePath = settings.buttonB?.spritePath;
                    buttonBSpritePath = spritePath;
                    break;
                }
                case ControlCenterSpriteType.SystemImage:
                {
                    spritePath = settings.system.imagePath;
                    systemImageSpritePath = spritePath;
                    break;
                }
                default:
                {
                    Debug.LogWarning($"[ControlCenterState] Ignoring sprite request for unsupported Control Center sprite type '{spriteType}' at station '{stationName}'.");
                    return false;
                }
            }

            // A blank path is rejected here, so no empty path is ever sent to the crew station.
            if (string.IsNullOrWhiteSpace(spritePath))
            {
                Debug.LogWarning($"[ControlCenterState] No sprite path configured for {spriteType} at station '{stationName}'.");
                return false;
            }

            return true;
        }

        private void ProgressChangedHook(float oldValue, float newValue)
        {
            Signals.Get<ControlCenterProgressChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void TasksChangedHook(string oldValue, string newValue)
        {
            Signals.Get<ControlCenterTasksChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void CurrentTaskIndexChangedHook(int oldValue, int newValue)
        {
            Signals.Get<ControlCenterCurrentTaskIndexChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Stores the clamped value and rechecks the head task. An unknown station is ignored
        /// without a warning. For example, a slider with 5 increment labels accepts 0 to 4, so 9 is
        /// stored as 4 and -1 as 0.
        /// </summary>
        [Server]
        private void OnSliderAValueChanged(string stationName, int value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnSliderAValueChanged(System.String,System.Int32)' called when server was not active");
                return;
            }

            if (!stationStatuses.TryGetValue(stationName, out var status)) return;

            var settings = GetValidatedSettings(status);
            status.sliderAValue = ClampSliderValue(settings.sliderA, value);
            TryCompletePendingTasks();
        }

        /// <summary>
        /// Same flow as slider A, using slider B's own range.
        /// </summary>
        [Server]
        private void OnSliderBValueChanged(string stationName, int value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnSliderBValueChanged(System.String,System.Int32)' called when server was not active");
                return;
            }

            if (!stationStatuses.TryGetValue(stationName, out var status)) return;

            var settings = GetValidatedSettings(status);
            status.sliderBValue = ClampSliderValue(settings.sliderB, value);
            TryCompletePendingTasks();
        }

        /// <summary>
        /// Same flow as slider A, using slider C's own range.
        /// </summary>
        [Server]
        private void OnSliderCValueChanged(string stationName, int value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnSliderCValueChanged(System.String,System.Int32)' called when server was not active");
                return;
            }

            if (!stationStatuses.TryGetValue(stationName, out var status)) return;

            var settings = GetValidatedSettings(status);
            status.sliderCValue = ClampSliderValue(settings.sliderC, value);
            TryCompletePendingTasks();
        }

        /// <summary>
        /// Switch values need no range check and are stored as received before the head task is
        /// rechecked.
        /// </summary>
        [Server]
        private void OnFlipSwitchAValueChanged(string stationName, bool value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnFlipSwitchAValueChanged(System.String,System.Boolean)' called when server was not active");
                return;
            }

            if (!stationStatuses.TryGetValue(stationName, out var status)) return;

            status.flipSwitchAValue = value;
            TryCompletePendingTasks();
        }

        /// <summary>
        /// Same flow as switch A, for switch B.
        /// </summary>
        [Server]
        private void OnFlipSwitchBValueChanged(string stationName, bool value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnFlipSwitchBValueChanged(System.String,System.Boolean)' called when server was not active");
                return;
            }

            if (!stationStatuses.TryGetValue(stationName, out var status)) return;

            status.flipSwitchBValue = value;
            TryCompletePendingTasks();
        }

        /// <summary>
        /// A press is not stored anywhere: it is offered to task matching once, so a press that
        /// does not satisfy the head task has no later effect.
        /// </summary>
        [Server]
        private void OnButtonPressed(string stationName, GizmoType buttonGizmoType)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnButtonPressed(System.String,VALVATOR.CoreTypes.GizmoType)' called when server was not active");
                return;
            }

            if (!stationStatuses.ContainsKey(stationName)) return;

            TryCompletePendingTasks(stationName, buttonGizmoType);
        }

        /// <summary>
        /// Like a button press, a key press is matched once against the head tasks and then
        /// discarded; the station name is passed so only that station's key task can match.
        /// </summary>
        [Server]
        private void OnKeyPressReceived(string stationName, string keyPressId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::OnKeyPressReceived(System.String,System.String)' called when server was not active");
                return;
            }

            if (!stationStatuses.ContainsKey(stationName)) return;

            TryCompletePendingTasks(stationName, keyPressId: keyPressId);
        }

        /// <summary>
        /// Returns the synchronized and counting state to idle. Station gizmo values and _cueCardId
        /// are kept, so the next plan starts from the gizmos' current positions.
        /// </summary>
        [Server]
        private void ClearSpecialProcedure()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::ClearSpecialProcedure()' called when server was not active");
                return;
            }

            _plannedTasks.Clear();
            _plannedTaskCount = 0;
            _completedTaskCount = 0;
            specialProcedure = string.Empty;
            tasksJson = EmptyTaskListJson;
            currentTaskIndex = 0;
            progress = 0f;
            _inProgress = false;
        }

        /// <summary>
        /// Returns configured stations whose login flag is true, in the table's enumeration order;
        /// GeneratePlannedTasks reshuffles that order every round.
        /// </summary>
        [Server]
        private List<string> GetLoggedInControlCenterStations()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Collections.Generic.List`1<System.String> VALVATOR.Ship.Alerts.ControlCenterState::GetLoggedInControlCenterStations()' called when server was not active");
                return default;
            }

            var loggedInStations = new List<string>();

            foreach (var stationName in stationStatuses.Keys)
            {
                if (loggedInDictionary.TryGet(stationName, out var isLoggedIn) && isLoggedIn)
                {
                    loggedInStations.Add(stationName);
                }
            }

            return loggedInStations;
        }

        /// <summary>
        /// Plans in two phases. First, each station gets up to tasksPerCrew tasks, each picked
        /// against a simulated copy of its gizmo state, so every task asks for a change from where
        /// the previous task left the gizmo. Then those tasks are interleaved round by round in a
        /// fresh random station order.
        /// </summary>
        [Server]
        private List<ControlCenterProcedureTask> GeneratePlannedTasks(List<string> stationNames, int tasksPerCrew)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Collections.Generic.List`1<VALVATOR.CoreTypes.ControlCenterProcedureTask> VALVATOR.Ship.Alerts.ControlCenterState::GeneratePlannedTasks(System.Collections.Generic.List`1<System.String>,System.Int32)' called when server was not active");
                return default;
            }

            var plannedTasks = new List<ControlCenterProcedureTask>(stationNames.Count * tasksPerCrew);
            var stationOrder = new List<string>(stationNames);
            // The simulated copies are separate objects, so planning never changes the live values
            // in stationStatuses.
            var plannedStatuses = new Dictionary<string, PlannedStationStatus>();
            var stationTasks = new Dictionary<string, List<ControlCenterProcedureTask>>();

            foreach (var stationName in stationNames)
            {
                if (!stationStatuses.TryGetValue(stationName, out var status) || status == null) continue;

                var settings = GetValidatedSettings(status);
                plannedStatuses[stationName] = new PlannedStationStatus
                {
                    Settings = settings,
                    SliderAValue = status.sliderAValue,
                    SliderBValue = status.sliderBValue,
                    SliderCValue = status.sliderCValue,
                    FlipSwitchAValue = status.flipSwitchAValue,
                    FlipSwitchBValue = status.flipSwitchBValue
                };

                var stationPlannedTasks = new List<ControlCenterProcedureTask>(tasksPerCrew);
                for (var taskIndex = 0; taskIndex < tasksPerCrew; taskIndex++)
                {
                    // Generation for a station stops as soon as no option remains, leaving that
                    // station with fewer tasks than requested.
                    if (!TryCreateRandomTask(stationName, plannedStatuses[stationName], out var task))
                        break;

                    stationPlannedTasks.Add(task);
                    // Updating the simulation before the next pick keeps a station from being
                    // asked to set a slider to the value it was just set to; button and key tasks
                    // leave it unchanged.
                    ApplyTaskToPlannedState(plannedStatuses[stationName], task);
                }

                stationTasks[stationName] = stationPlannedTasks;
            }

            // For example, with Helm and Tactical at 2 tasks each, round 0 might give Tactical 1
            // then Helm 1 and round 1 Helm 2 then Tactical 2: every first task comes before any
            // second task, and each station's own tasks stay in order.
            for (var taskIndex = 0; taskIndex < tasksPerCrew; taskIndex++)
            {
                Shuffle(stationOrder);

                foreach (var stationName in stationOrder)
                {
                    // A station that ran out of tasks early is skipped in the later rounds.
                    if (!stationTasks.TryGetValue(stationName, out var stationPlannedTasks) ||
                        taskIndex >= stationPlannedTasks.Count)
                        continue;

                    plannedTasks.Add(stationPlannedTasks[taskIndex]);
                }
            }

            return plannedTasks;
        }

        /// <summary>
        /// Builds every candidate task for one station and picks one uniformly, so each kind is
        /// weighted by how many options it adds. For example, a slider with 5 labels sitting at 0
        /// adds 4 options, while each switch, button and key press appears 3 times because of the
        /// repeat loops.
        /// </summary>
        [Server]
        private static bool TryCreateRandomTask(string stationName, PlannedStationStatus plannedStatus,
            out ControlCenterProcedureTask task)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean VALVATOR.Ship.Alerts.ControlCenterState::TryCreateRandomTask(System.String,VALVATOR.Ship.Alerts.ControlCenterState/PlannedStationStatus,VALVATOR.CoreTypes.ControlCenterProcedureTask&)' called when server was not active");
                task = default;
                return default;
            }

            var options = new List<ControlCenterProcedureTask>();

            // Each slider offers every value in its range except its current simulated value; a
            // slider with at most one label sitting at 0 offers nothing.
            AddSliderTaskOptions(options, stationName, plannedStatus.Settings.sliderA, GizmoType.SliderA,
                plannedStatus.SliderAValue);
            AddSliderTaskOptions(options, stationName, plannedStatus.Settings.sliderB, GizmoType.SliderB,
                plannedStatus.SliderBValue);
            AddSliderTaskOptions(options, stationName, plannedStatus.Settings.sliderC, GizmoType.SliderC,
                plannedStatus.SliderCValue);
            // Switches and buttons are added three times each to raise their share of the random
            // pick against sliders with many values.
            for (var buttonRedundancyIndex = 0; buttonRedundancyIndex < 3; buttonRedundancyIndex++)
            {
                // The negated current value means a switch task asks to flip the switch from its
                // simulated position.
                AddFlipSwitchTaskOption(options, stationName, plannedStatus.Settings.flipSwitchA, GizmoType.FlipSwitchA,
                    !plannedStatus.FlipSwitchAValue);
                AddFlipSwitchTaskOption(options, stationName, plannedStatus.Settings.flipSwitchB, GizmoType.FlipSwitchB,
                    !plannedStatus.FlipSwitchBValue);
                AddButtonTaskOption(options, stationName, plannedStatus.Settings.buttonA, GizmoType.ButtonA);
                AddButtonTaskOption(options, stationName, plannedStatus.Settings.buttonB, GizmoType.ButtonB);
            }

            for (var keyPressRedundancyIndex = 0; keyPressRedundancyIndex < 3; keyPressRedundancyIndex++)
            {
                // A station without key presses adds none; null entries inside the list are
                // skipped by AddKeyPressTaskOption.
                if (plannedStatus.Settings.keyPresses != null)
                {
                    foreach (var keyPress in plannedStatus.Settings.keyPresses)
                    {
                        AddKeyPressTaskOption(options, stationName, keyPress);
                    }
                }
            }

            if (options.Count == 0)
            {
                task = null;
                return false;
            }

            // The integer Range excludes its upper bound, so every index from 0 to Count-1 can be
            // picked.
            task = options[UnityEngine.Random.Range(0, options.Count)];
            return true;
        }

        /// <summary>
        /// Completes tasks from the head while each is satisfied and stops at the first that is
        /// not, so a task done early only counts once its turn comes. Slider and switch tasks check
        /// live values; button and key tasks need the event passed in. For example, with SliderA=2
        /// then ButtonA then ButtonA at Helm and the slider already at 2, one ButtonA press
        /// completes the first two tasks only.
        /// </summary>
        [Server]
        private void TryCompletePendingTasks(string buttonPressStationName = null, GizmoType? buttonPressGizmoType = null,
            string keyPressId = null)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::TryCompletePendingTasks(System.String,System.Nullable`1<VALVATOR.CoreTypes.GizmoType>,System.String)' called when server was not active");
                return;
            }

            // With no plan only progress is refreshed, which gives 0 while the planned count is 0.
            if (_plannedTasks.Count == 0)
            {
                UpdateProgress();
                return;
            }

            var consumedButtonPress = false;
            var consumedKeyPress = false;

            while (_completedTaskCount < _plannedTasks.Count)
            {
                var task = _plannedTasks[_completedTaskCount];
                // Once a button press has completed a task, the station name and button type are
                // withheld from the tasks after it, so one press cannot finish two button tasks in
                // a row.
                var stationPressName = consumedButtonPress ? null : buttonPressStationName;
                var suppliedButtonPressGizmoType = consumedButtonPress ? null : buttonPressGizmoType;
                // Likewise a key press id completes at most one key task per call.
                var suppliedKeyPressId = consumedKeyPress ? null : keyPressId;

                if (!IsTaskSatisfied(task, stationPressName, suppliedButtonPressGizmoType, suppliedKeyPressId)) break;

                _completedTaskCount++;
                if (IsButtonGizmoType(task.gizmoType) && !string.IsNullOrWhiteSpace(stationPressName))
                {
                    consumedButtonPress = true;
                }

                if (task.gizmoType == GizmoType.KeyPress && !string.IsNullOrWhiteSpace(suppliedKeyPressId))
                {
                    consumedKeyPress = true;
                }
            }

            // The clamp keeps the published index within 0 and the task count.
            currentTaskIndex = Mathf.Clamp(_completedTaskCount, 0, _plannedTasks.Count);
            UpdateProgress();

            // Requiring a positive planned count keeps an empty plan from being treated as
            // finished.
            if (_plannedTaskCount > 0 && _completedTaskCount >= _plannedTaskCount)
            {
                CompleteSpecialProcedure();
            }
        }

        /// <summary>
        /// Decides whether one task is met by the live station state or the supplied event. Button
        /// tasks need a matching station and button type; key tasks need a matching station and key
        /// id; station names and key ids are compared ignoring case. Unknown gizmo types are never
        /// satisfied.
        /// </summary>
        [Server]
        private bool IsTaskSatisfied(ControlCenterProcedureTask task, string buttonPressStationName,
            GizmoType? buttonPressGizmoType, string keyPressId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean VALVATOR.Ship.Alerts.ControlCenterState::IsTaskSatisfied(VALVATOR.CoreTypes.ControlCenterProcedureTask,System.String,System.Nullable`1<VALVATOR.CoreTypes.GizmoType>,System.String)' called when server was not active");
                return default;
            }

            if (task == null || string.IsNullOrWhiteSpace(task.station)) return false;

            // A task whose station has no entry in the table is never satisfied, so only Assist or
            // Complete can move past it.
            if (!stationStatuses.TryGetValue(task.station, out var status) || status == null)
                return false;

            switch (task.gizmoType)
            {
                case GizmoType.SliderA:
                    return status.sliderAValue == task.sliderValue;
                case GizmoType.SliderB:
                    return status.sliderBValue == task.sliderValue;
                case GizmoType.SliderC:
                    return status.sliderCValue == task.sliderValue;
                case GizmoType.FlipSwitchA:
                    return status.flipSwitchAValue == task.switchValue;
                case GizmoType.FlipSwitchB:
                    return status.flipSwitchBValue == task.switchValue;
                case GizmoType.ButtonA:
                case GizmoType.ButtonB:
                    return !string.IsNullOrWhiteSpace(buttonPressStationName) &&
                           buttonPressGizmoType.HasValue &&
                           buttonPressGizmoType.Value == task.gizmoType &&
                           string.Equals(task.station, buttonPressStationName, StringComparison.OrdinalIgnoreCase);
                case GizmoType.KeyPress:
                    var hasMatchingStation = !string.IsNullOrWhiteSpace(buttonPressStationName) &&
                                             string.Equals(task.station, buttonPressStationName,
                                                 StringComparison.OrdinalIgnoreCase);
                    var hasMatchingKeyPress = !string.IsNullOrWhiteSpace(keyPressId) &&
                                              string.Equals(task.keyPressId, keyPressId,
                                                  StringComparison.OrdinalIgnoreCase);
                    return hasMatchingStation && hasMatchingKeyPress;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Publishes the completed fraction; for example 3 done out of 8 planned gives 0.375, and
        /// Clamp01 caps the value at 1.
        /// </summary>
        [Server]
        private void UpdateProgress()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::UpdateProgress()' called when server was not active");
                return;
            }

            if (_plannedTaskCount <= 0)
            {
                progress = 0f;
                return;
            }

            progress = Mathf.Clamp01((float)_completedTaskCount / _plannedTaskCount);
        }

        /// <summary>
        /// Writes a task's target value into the simulated station state during planning; button
        /// and key tasks hold no state, so they fall through unchanged.
        /// </summary>
        [Server]
        private static void ApplyTaskToPlannedState(PlannedStationStatus plannedStatus, ControlCenterProcedureTask task)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::ApplyTaskToPlannedState(VALVATOR.Ship.Alerts.ControlCenterState/PlannedStationStatus,VALVATOR.CoreTypes.ControlCenterProcedureTask)' called when server was not active");
                return;
            }

            if (plannedStatus == null || task == null)
                return;

            switch (task.gizmoType)
            {
                case GizmoType.SliderA:
                    plannedStatus.SliderAValue = task.sliderValue;
                    break;
                case GizmoType.SliderB:
                    plannedStatus.SliderBValue = task.sliderValue;
                    break;
                case GizmoType.SliderC:
                    plannedStatus.SliderCValue = task.sliderValue;
                    break;
                case GizmoType.FlipSwitchA:
                    plannedStatus.FlipSwitchAValue = task.switchValue;
                    break;
                case GizmoType.FlipSwitchB:
                    plannedStatus.FlipSwitchBValue = task.switchValue;
                    break;
            }
        }

        /// <summary>
        /// Adds one task per slider value from 0 to the maximum, skipping the current value; with a
        /// maximum of 2 and current value 1, tasks for 0 and 2 are added.
        /// </summary>
        [Server]
        private static void AddSliderTaskOptions(List<ControlCenterProcedureTask> options, string stationName,
            SliderGizmoSettings sliderSettings, GizmoType gizmoType, int currentValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::AddSliderTaskOptions(System.Collections.Generic.List`1<VALVATOR.CoreTypes.ControlCenterProcedureTask>,System.String,VALVATOR.Config.CrewStations.SliderGizmoSettings,VALVATOR.CoreTypes.GizmoType,System.Int32)' called when server was not active");
                return;
            }

            var maxValue = GetSliderMaxValue(sliderSettings);
            for (var value = 0; value <= maxValue; value++)
            {
                if (value == currentValue) continue;

                options.Add(new ControlCenterProcedureTask
                {
                    station = stationName,
                    gizmoType = gizmoType,
                    sliderValue = value,
                    displayText = BuildSliderTaskDisplayText(stationName, sliderSettings, value)
                });
            }
        }

        /// <summary>
        /// Adds a single task asking for the given switch position, labelled Enable or Disable
        /// accordingly.
        /// </summary>
        [Server]
        private static void AddFlipSwitchTaskOption(List<ControlCenterProcedureTask> options, string stationName, FlipSwitchGizmoSettings switchSettings, GizmoType gizmoType, bool switchValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::AddFlipSwitchTaskOption(System.Collections.Generic.List`1<VALVATOR.CoreTypes.ControlCenterProcedureTask>,System.String,VALVATOR.Config.CrewStations.FlipSwitchGizmoSettings,VALVATOR.CoreTypes.GizmoType,System.Boolean)' called when server was not active");
                return;
            }

            options.Add(new ControlCenterProcedureTask
            {
                station = stationName,
                gizmoType = gizmoType,
                switchValue = switchValue,
                displayText = BuildFlipSwitchTaskDisplayText(stationName, switchSettings, switchValue)
            });
        }

        /// <summary>
        /// A button task is added even when its settings are null; its display text then falls back
        /// to "Press Button".
        /// </summary>
        [Server]
        private static void AddButtonTaskOption(List<ControlCenterProcedureTask> options, string stationName,
            HexButtonGizmoSettings buttonSettings, GizmoType gizmoType)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::AddButtonTaskOption(System.Collections.Generic.List`1<VALVATOR.CoreTypes.ControlCenterProcedureTask>,System.String,VALVATOR.Config.CrewStations.HexButtonGizmoSettings,VALVATOR.CoreTypes.GizmoType)' called when server was not active");
                return;
            }

            options.Add(new ControlCenterProcedureTask
            {
                station = stationName,
                gizmoType = gizmoType,
                displayText = BuildButtonTaskDisplayText(stationName, buttonSettings)
            });
        }

        /// <summary>
        /// The key press name becomes the task's keyPressId, which incoming key ids must match
        /// ignoring case; a null name is stored as an empty string.
        /// </summary>
        private static void AddKeyPressTaskOption(List<ControlCenterProcedureTask> options, string stationName, KeyPressConfig keyPress)
        {
            if (keyPress == null)
                return;

            options.Add(new ControlCenterProcedureTask
            {
                station = stationName,
                gizmoType = GizmoType.KeyPress,
                keyPressId = keyPress.name ?? string.Empty,
                displayText = BuildKeyPressTaskDisplayText(stationName, keyPress)
            });
        }

        /// <summary>
        /// For example, station Helm with a blank key name produces "Helm: Key".
        /// </summary>
        private static string BuildKeyPressTaskDisplayText(string stationName, KeyPressConfig keyPress)
        {
            var keyText = GetPreferredText(keyPress?.name, "Key");
            return $"{stationName}: {keyText}";
        }

        private static bool IsButtonGizmoType(GizmoType gizmoType)
        {
            return gizmoType == GizmoType.ButtonA || gizmoType == GizmoType.ButtonB;
        }

        /// <summary>
        /// For example, a slider titled Throttle with labels Low, Mid, High and value 2 produces
        /// "Helm: Set Throttle to High".
        /// </summary>
        private static string BuildSliderTaskDisplayText(string stationName,
            SliderGizmoSettings sliderSettings, int value)
        {
            var sliderText = GetPreferredText(sliderSettings?.title, "Slider");
            var valueLabel = GetSliderValueLabel(sliderSettings, value);
            return $"{stationName}: Set {sliderText} to {valueLabel}";
        }

        /// <summary>
        /// For example, switch value true with no label produces "Helm: Enable Switch".
        /// </summary>
        private static string BuildFlipSwitchTaskDisplayText(string stationName,
            FlipSwitchGizmoSettings switchSettings, bool switchValue)
        {
            var switchText = GetPreferredText(switchSettings?.label, "Switch");
            return $"{stationName}: {(switchValue ? "Enable" : "Disable")} {switchText}";
        }

        private static string BuildButtonTaskDisplayText(string stationName,
            HexButtonGizmoSettings buttonSettings)
        {
            return $"{stationName}: {BuildButtonLabel(buttonSettings)}";
        }

        /// <summary>
        /// Both texts present gives label then title, so label Engage with title Shields gives
        /// "Engage Shields"; one present gives "Press" plus that text; neither gives "Press
        /// Button".
        /// </summary>
        private static string BuildButtonLabel(HexButtonGizmoSettings buttonSettings)
        {
            var buttonTitle = GetPreferredText(buttonSettings?.title, string.Empty);
            var buttonLabel = GetPreferredText(buttonSettings?.label, string.Empty);

            if (!string.IsNullOrEmpty(buttonTitle) && !string.IsNullOrEmpty(buttonLabel))
            {
                return $"{buttonLabel} {buttonTitle}";
            }

            if (!string.IsNullOrEmpty(buttonTitle))
            {
                return $"Press {buttonTitle}";
            }

            return !string.IsNullOrEmpty(buttonLabel) ? $"Press {buttonLabel}" : "Press Button";
        }

        /// <summary>
        /// Uses the trimmed label at the value's index when it is present, otherwise the number;
        /// with labels Low, blank, High, value 1 gives "1".
        /// </summary>
        private static string GetSliderValueLabel(SliderGizmoSettings sliderSettings, int value)
        {
            if (sliderSettings?.incrementLabels != null && value >= 0 &&
                value < sliderSettings.incrementLabels.Length)
            {
                var configuredLabel = sliderSettings.incrementLabels[value];
                if (!string.IsNullOrWhiteSpace(configuredLabel))
                    return configuredLabel.Trim();
            }

            return value.ToString();
        }

        /// <summary>
        /// Whitespace-only text counts as missing; present text is trimmed.
        /// </summary>
        private static string GetPreferredText(string text, string fallback)
        {
            return !string.IsNullOrWhiteSpace(text) ? text.Trim() : fallback;
        }

        /// <summary>
        /// Keeps a reported value inside the slider's index range, with 0 as the lower bound.
        /// </summary>
        [Server]
        private static int ClampSliderValue(SliderGizmoSettings sliderSettings, int value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Int32 VALVATOR.Ship.Alerts.ControlCenterState::ClampSliderValue(VALVATOR.Config.CrewStations.SliderGizmoSettings,System.Int32)' called when server was not active");
                return default;
            }

            return Mathf.Clamp(value, 0, GetSliderMaxValue(sliderSettings));
        }

        /// <summary>
        /// The highest valid value is the last label index, so 5 labels allow 0 to 4; with no
        /// labels the slider can only hold 0.
        /// </summary>
        private static int GetSliderMaxValue(SliderGizmoSettings sliderSettings)
        {
            if (sliderSettings?.incrementLabels == null || sliderSettings.incrementLabels.Length == 0)
                return 0;

            return sliderSettings.incrementLabels.Length - 1;
        }

        /// <summary>
        /// An empty list, a failed serialization or blank output all fall back to the empty JSON
        /// array.
        /// </summary>
        private static string SerializeTasks(List<ControlCenterProcedureTask> tasks)
        {
            if (tasks == null || tasks.Count == 0)
                return EmptyTaskListJson;

            string serializedTasks;
            if (!JsonHelper.TrySerializeObject(tasks, out serializedTasks) || string.IsNullOrWhiteSpace(serializedTasks))
                return EmptyTaskListJson;

            return serializedTasks;
        }

        /// <summary>
        /// Shuffles the list in place by swapping each position with a random one at or after it,
        /// so every ordering is equally likely; for 3 items the first index picks from 3 positions
        /// and the second from the remaining 2.
        /// </summary>
        [Server]
        private static void Shuffle<T>(IList<T> values)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.Ship.Alerts.ControlCenterState::Shuffle(System.Collections.Generic.IList`1<T>)' called when server was not active");
                return;
            }

            if (values == null)
                return;

            for (var index = 0; index < values.Count - 1; index++)
            {
                var swapIndex = UnityEngine.Random.Range(index, values.Count);
                (values[index], values[swapIndex]) = (values[swapIndex], values[index]);
            }
        }

        /// <summary>
        /// Creates default settings on the status itself when they are missing and runs Validate on
        /// every call before returning them.
        /// </summary>
        [Server]
        private static ControlCenterModuleSettings GetValidatedSettings(ControlCenterStationStatus status)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'VALVATOR.Config.CrewStations.ControlCenterModuleSettings VALVATOR.Ship.Alerts.ControlCenterState::GetValidatedSettings(VALVATOR.Ship.Alerts.ControlCenterState/ControlCenterStationStatus)' called when server was not active");
                return default;
            }

            status.settings ??= new ControlCenterModuleSettings();
            status.settings.Validate();
            return status.settings;
        }

        /// <summary>
        /// Returns the first non-null module whose id matches the Control Center id ignoring case;
        /// any later matching modules are not looked at.
        /// </summary>
        [Server]
        private static bool TryGetControlCenterModule(CrewStationConfig station, out CrewStationModuleConfig module)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean VALVATOR.Ship.Alerts.ControlCenterState::TryGetControlCenterModule(VALVATOR.Config.CrewStations.CrewStationConfig,VALVATOR.Config.CrewStations.CrewStationModuleConfig&)' called when server was not active");
                module = default;
                return default;
            }

            if (station?.modules != null)
            {
                foreach (var candidateModule in station.modules)
                {
                    if (candidateModule == null)
                        continue;

                    if (!string.Equals(candidateModule.id, ControlCenterModuleId,
                            StringComparison.OrdinalIgnoreCase)) continue;

                    module = candidateModule;
                    return true;
                }
            }

            module = null;
            return false;
        }

        /// <summary>
        /// JSON shape of the start command; tasksPerCrew must be positive and title non-blank or
        /// the start is rejected.
        /// </summary>
        [Serializable]
        public class StartSpecialProcedureCue
        {
            public string title;
            public int tasksPerCrew;
            public string cueCardId;

            public StartSpecialProcedureCue(string title, int tasksPerCrew, string cueCardId)
            {
                this.title = title;
                this.tasksPerCrew = tasksPerCrew;
                this.cueCardId = cueCardId;
            }
        }

        /// <summary>
        /// JSON shape of a gizmo report: sliderValue is read only for sliders, switchValue only for
        /// switches and keyPressId only for key presses; gizmoType is parsed as a GizmoType name.
        /// </summary>
        [Serializable]
        public class SetControlCenterGizmoStateCue
        {
            public string station;
            public string gizmoType;
            public int sliderValue;
            public bool switchValue;
            public string keyPressId;
        }

        /// <summary>
        /// JSON shape of a sprite request; spriteType names a ControlCenterSpriteType and
        /// requesterId must be a non-empty GUID string.
        /// </summary>
        [Serializable]
        private class RequestControlCenterSpriteCue
        {
            public string station;
            public string spriteType;
            public string requesterId;
        }

        /// <summary>
        /// Live per-station record held in stationStatuses; sliders are stored already clamped.
        /// </summary>
        [Serializable]
        private class ControlCenterStationStatus
        {
            public ControlCenterModuleSettings settings;
            public int sliderAValue;
            public int sliderBValue;
            public int sliderCValue;
            public bool flipSwitchAValue;
            public bool flipSwitchBValue;
        }

        /// <summary>
        /// Scratch copy of a station's values used only while planning, so the simulated changes
        /// stay out of the live record.
        /// </summary>
        private class PlannedStationStatus
        {
            public ControlCenterModuleSettings Settings;
            public int SliderAValue;
            public int SliderBValue;
            public int SliderCValue;
            public bool FlipSwitchAValue;
            public bool FlipSwitchBValue;
        }
    }
}
