/*
 * Drives one ship's Control Center crew station panel. Local input from three sliders, two flip
 * switches, two hex buttons and configured keyboard shortcuts becomes
 * "ControlCenter.SetGizmoState" Cues sent to the assigned ship. Procedure title, progress and task
 * list are redrawn from signals filtered by that ship's id. Awake subscribes to the gizmo events
 * and signals and OnDestroy removes the same set. Init supplies settings and station name, then
 * labels the gizmos, builds key mappings, requests sprites and redraws. Sprite requests carry a
 * fresh Guid per target, and a reply is applied only if it matches that target's pending Guid.
 */
using System;
using System.Collections.Generic;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Utilities;
using EditorAttributes;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using deVoid.Utils;
using TMPro;
using Template.Scripts.Utilities;

namespace VALVATOR.UI.CrewStations.ControlCenter
{
    /// <summary>
    /// Station UI for the Control Center.
    /// Owns Control Center gizmos, procedure list visuals, progress visuals, and Cue-driven gizmo state updates.
    /// </summary>
    public class ControlCenterUi : MonoBehaviour, IControlCenterModuleSettingsConsumer
    {
        /// <summary>
        /// Its Id picks which ship's signals this panel reacts to and is the target of every Cue
        /// and sprite request; while Id is below zero, sending and sprite fetching are skipped.
        /// </summary>
        [SerializeField]
        private AssignedShip assignedShip;
        /// <summary>
        /// Only its ModuleIndex is used, dispatched to ask for tab attention when a non-empty
        /// procedure arrives.
        /// </summary>
        [SerializeField]
        private StationModuleCanvasUi moduleCanvasUi;
        /// <summary>
        /// Shown while no special procedure is set and toggled opposite to
        /// specialProcedureContainer.
        /// </summary>
        [SerializeField]
        private GameObject idleContainer;

        [Header("System")]
        [SerializeField]
        private Image systemImage;
        [SerializeField]
        private TextMeshProUGUI systemTitle;
        [SerializeField]
        private TextMeshProUGUI systemLabel;
        /// <summary>
        /// Used for the system image when its path is empty or when the reply to the pending system
        /// image request carries a null sprite.
        /// </summary>
        [SerializeField]
        private Sprite fallbackSprite;

        [Header("Special Procedure")]
        [SerializeField]
        private GameObject specialProcedureContainer;
        [SerializeField]
        private TextMeshProUGUI procedureTitleText;
        [SerializeField]
        private Slider procedureProgressSlider;
        /// <summary>
        /// A fixed pool of rows: rows past the task count are hidden, and tasks past the pool size
        /// get no row.
        /// </summary>
        [SerializeField]
        private List<ControlCenterTaskListItemUi> taskListItemUis;

        /// <summary>
        /// These three hold the last values received for this ship; RefreshProcedureUi renders from
        /// them, not from the signal arguments.
        /// </summary>
        [SerializeField, ReadOnly] private string specialProcedure;
        [SerializeField, ReadOnly] private float progress;
        /// <summary>
        /// Floored at zero on receipt; the upper bound is applied at render time against the
        /// current task count.
        /// </summary>
        [SerializeField, ReadOnly] private int currentTaskIndex;

        [Header("Gizmos")]
        [SerializeField] private SliderGizmo sliderGizmoA;
        [SerializeField] private SliderGizmo sliderGizmoB;
        [SerializeField] private SliderGizmo sliderGizmoC;
        [SerializeField] private FlipSwitchGizmo flipSwitchGizmoA;
        [SerializeField] private FlipSwitchGizmo flipSwitchGizmoB;
        [SerializeField] private HexButtonGizmo hexButtonGizmoA;
        [SerializeField] private HexButtonGizmo hexButtonGizmoB;
        /// <summary>
        /// Hold the last sprites accepted for the hex buttons; ClearSpriteTarget resets them to
        /// null.
        /// </summary>
        [SerializeField, ReadOnly] private Sprite gizmoButtonAIcon;
        [SerializeField, ReadOnly] private Sprite gizmoButtonBIcon;
        
        /// <summary>
        /// Set by Init; while it is empty, Cues and sprite requests are not sent.
        /// </summary>
        private string _stationName;
        
        /// <summary>
        /// Starts as a default instance so fields can be read before Init; Init replaces it and
        /// never leaves it null.
        /// </summary>
        private ControlCenterModuleSettings _settings = new ControlCenterModuleSettings();
        private readonly List<ControlCenterProcedureTask> _tasks = new List<ControlCenterProcedureTask>();
        /// <summary>
        /// Holds one entry per parsed key variant, so one configured key press can produce several
        /// mappings that share a PressId.
        /// </summary>
        private readonly List<KeyMapping> _keyMappings = new List<KeyMapping>();
        
        /// <summary>
        /// Compared literally, so only exactly "[]" skips deserialization; any other spelling of an
        /// empty list goes through the JSON parser.
        /// </summary>
        private const string EmptyTaskListJson = "[]";
        private const string IdleProcedureTitle = "AWAITING PROCEDURE";

        /// <summary>
        /// Guid.Empty means no request is pending for that target. Each new fetch overwrites the
        /// id, so a reply to an older request no longer matches and is dropped.
        /// </summary>
        private Guid _pendingButtonARequesterId;
        private Guid _pendingButtonBRequesterId;
        private Guid _pendingSystemImageRequesterId;

        private void Awake()
        {
            // Every subscription added here must be removed in OnDestroy with the same handler.
            assignedShip.OnIdSet += OnIdAssigned;

            sliderGizmoA.OnSliderValueChanged.AddListener(OnSliderGizmoAChanged);
            sliderGizmoB.OnSliderValueChanged.AddListener(OnSliderGizmoBChanged);
            sliderGizmoC.OnSliderValueChanged.AddListener(OnSliderGizmoCChanged);
            flipSwitchGizmoA.OnSwitched += OnFlipSwitchGizmoAChanged;
            flipSwitchGizmoB.OnSwitched += OnFlipSwitchGizmoBChanged;
            hexButtonGizmoA.OnClick.AddListener(OnHexButtonGizmoAClicked);
            hexButtonGizmoB.OnClick.AddListener(OnHexButtonGizmoBClicked);

            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().AddListener(OnSpecialProcedureChanged);
            Signals.Get<ControlCenterProgressChangedSignal>().AddListener(OnProgressChanged);
            Signals.Get<ControlCenterTasksChangedSignal>().AddListener(OnTasksChanged);
            Signals.Get<ControlCenterCurrentTaskIndexChangedSignal>().AddListener(OnCurrentTaskIndexChanged);
            Signals.Get<ControlCenterSpriteChangedSignal>().AddListener(OnSpriteChanged);
        }

        private void OnDestroy()
        {
            assignedShip.OnIdSet -= OnIdAssigned;
            
            sliderGizmoA.OnSliderValueChanged.RemoveListener(OnSliderGizmoAChanged);
            sliderGizmoB.OnSliderValueChanged.RemoveListener(OnSliderGizmoBChanged);
            sliderGizmoC.OnSliderValueChanged.RemoveListener(OnSliderGizmoCChanged);
            flipSwitchGizmoA.OnSwitched -= OnFlipSwitchGizmoAChanged;
            flipSwitchGizmoB.OnSwitched -= OnFlipSwitchGizmoBChanged;
            hexButtonGizmoA.OnClick.RemoveListener(OnHexButtonGizmoAClicked);
            hexButtonGizmoB.OnClick.RemoveListener(OnHexButtonGizmoBClicked);

            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().RemoveListener(OnSpecialProcedureChanged);
            Signals.Get<ControlCenterProgressChangedSignal>().RemoveListener(OnProgressChanged);
            Signals.Get<ControlCenterTasksChangedSignal>().RemoveListener(OnTasksChanged);
            Signals.Get<ControlCenterCurrentTaskIndexChangedSignal>().RemoveListener(OnCurrentTaskIndexChanged);
            Signals.Get<ControlCenterSpriteChangedSignal>().RemoveListener(OnSpriteChanged);
        }

        public void Init(ControlCenterModuleSettings settings, string stationName)
        {
            // A null argument falls back to defaults, and Validate runs before PopulateGizmos or
            // BuildKeyMappings read any field.
            _settings = settings ?? new ControlCenterModuleSettings();
            _settings.Validate();
            _stationName = stationName;

            // Order matters: the station name must be stored before TryFetchSprites, and the final
            // redraw shows the idle title before any procedure signal has arrived.
            PopulateGizmos();
            BuildKeyMappings();
            
            TryFetchSprites();
            
            RefreshProcedureUi();
        }

        private void PopulateGizmos()
        {
            sliderGizmoA.PopulateUi(_settings.sliderA.title, _settings.sliderA.incrementLabels);
            sliderGizmoB.PopulateUi(_settings.sliderB.title, _settings.sliderB.incrementLabels);
            sliderGizmoC.PopulateUi(_settings.sliderC.title, _settings.sliderC.incrementLabels);
            
            flipSwitchGizmoA.PopulateUi(_settings.flipSwitchA.label);
            flipSwitchGizmoB.PopulateUi(_settings.flipSwitchB.label);
            
            hexButtonGizmoA.PopulateUi(_settings.buttonA.title, _settings.buttonA.label);
            hexButtonGizmoB.PopulateUi(_settings.buttonB.title, _settings.buttonB.label);
            
            // The title is shown upper-case; the label goes through the flip switch styling
            // helper.
            systemTitle.SetText(_settings.system.title.ToUpperInvariant());
            systemLabel.SetText(FlipSwitchGizmo.StyleStringForGizmo(_settings.system.label));
        }

        /// <summary>
        /// The ship id can arrive after Init. Gizmo changes made before that were dropped by the Id
        /// guard in SendGizmoStateUpdate, so sprites are requested again and the current slider and
        /// switch values are resent.
        /// </summary>
        private void OnIdAssigned(int assignedShipId)
        {
            TryFetchSprites();
            SendCurrentGizmoStateToServer();
        }

        private void SendCurrentGizmoStateToServer()
        {
            // Hex buttons and key presses are left out because they are one-shot events with no
            // held state to resend.
            OnSliderGizmoAChanged(sliderGizmoA.CurrentValue);
            OnSliderGizmoBChanged(sliderGizmoB.CurrentValue);
            OnSliderGizmoCChanged(sliderGizmoC.CurrentValue);
            OnFlipSwitchGizmoAChanged(flipSwitchGizmoA.CurrentState);
            OnFlipSwitchGizmoBChanged(flipSwitchGizmoB.CurrentState);
        }

        private void TryFetchSprites()
        {
            // Init and OnIdAssigned both call this, so the fetch completes once both a valid ship
            // id and a station name exist, whichever comes last.
            if (assignedShip == null || assignedShip.Id < 0)
            {
                return;
            }
            
            if (_settings == null || string.IsNullOrWhiteSpace(_stationName))
            {
                return;
            }

            FetchSprite(ControlCenterSpriteRequestType.ButtonA, _settings.buttonA?.spritePath);
            FetchSprite(ControlCenterSpriteRequestType.ButtonB, _settings.buttonB?.spritePath);
            FetchSprite(ControlCenterSpriteRequestType.SystemImage, _settings.system.imagePath);
        }

        private void FetchSprite(ControlCenterSpriteRequestType spriteType, string spritePath)
        {
            // An empty path clears the target at once and sends no request.
            if (string.IsNullOrWhiteSpace(spritePath))
            {
                ClearSpriteTarget(spriteType);
                return;
            }

            // The id is recorded as pending before dispatch, so the reply handler can match it.
            var requesterId = Guid.NewGuid();
            switch (spriteType)
            {
                case ControlCenterSpriteRequestType.ButtonA:
                    _pendingButtonARequesterId = requesterId;
                    break;
                case ControlCenterSpriteRequestType.ButtonB:
                    _pendingButtonBRequesterId = requesterId;
                    break;
                case ControlCenterSpriteRequestType.SystemImage:
                    _pendingSystemImageRequesterId = requesterId;
                    break;
            }

            var requestData = new
            {
                Station = _stationName,
                SpriteType = spriteType.ToString(),
                RequesterId = requesterId.ToString()
            };

            string jsonKvp;
            // If serialization fails, the pending id is reset to Guid.Empty, so no later reply can
            // be applied to that target.
            if (!JsonHelper.TrySerializeObject(requestData, out jsonKvp))
            {
                switch (spriteType)
                {
                    case ControlCenterSpriteRequestType.ButtonA:
                        _pendingButtonARequesterId = Guid.Empty;
                        break;
                    case ControlCenterSpriteRequestType.ButtonB:
                        _pendingButtonBRequesterId = Guid.Empty;
                        break;
                    case ControlCenterSpriteRequestType.SystemImage:
                        _pendingSystemImageRequesterId = Guid.Empty;
                        break;
                }
                Debug.LogWarning($"[ControlCenterUi] Failed to serialize {spriteType} sprite request for station '{_stationName}'.");
                return;
            }

            // The request goes out as a JSON string naming station, sprite type and requester id,
            // addressed to the assigned ship.
            Signals.Get<RequestControlCenterSpriteCommandSignal>().Dispatch(assignedShip.Id, jsonKvp, null);
        }

        private void OnSpriteChanged(int targetObjectId, Guid requesterId, Sprite value)
        {
            // Replies for other ships are ignored, as is every reply while no ship is assigned.
            if (assignedShip == null
                || assignedShip.Id != targetObjectId)
            {
                return;
            }

            // A null sprite is acted on only for the system image, which gets the fallback. A null
            // reply for a button leaves its pending id and current icon as they were.
            if (value == null)
            {
                if (_pendingSystemImageRequesterId != Guid.Empty && requesterId == _pendingSystemImageRequesterId)
                {
                    _pendingSystemImageRequesterId = Guid.Empty;
                    systemImage.sprite = fallbackSprite;
                }
                return;
            }

            // Matching goes ButtonA, ButtonB, then SystemImage. Each match clears its pending id,
            // so a duplicate reply with the same requester id is ignored.
            if (_pendingButtonARequesterId != Guid.Empty && requesterId == _pendingButtonARequesterId)
            {
                _pendingButtonARequesterId = Guid.Empty;
                gizmoButtonAIcon = value;
                if (hexButtonGizmoA != null)
                {
                    hexButtonGizmoA.SetIcon(gizmoButtonAIcon);
                }
                return;
            }

            if (_pendingButtonBRequesterId != Guid.Empty && requesterId == _pendingButtonBRequesterId)
            {
                _pendingButtonBRequesterId = Guid.Empty;
                gizmoButtonBIcon = value;
                if (hexButtonGizmoB != null)
                {
                    hexButtonGizmoB.SetIcon(gizmoButtonBIcon);
                }
                return;
            }

            if (_pendingSystemImageRequesterId == Guid.Empty || requesterId != _pendingSystemImageRequesterId)
            {
                return;
            }

            _pendingSystemImageRequesterId = Guid.Empty;
            systemImage.sprite = value;
        }

        /// <summary>
        /// Clears the pending id as well as the visual, so a reply that was already in flight no
        /// longer matches and cannot restore an old sprite.
        /// </summary>
        private void ClearSpriteTarget(ControlCenterSpriteRequestType spriteType)
        {
            switch (spriteType)
            {
                case ControlCenterSpriteRequestType.ButtonA:
                    _pendingButtonARequesterId = Guid.Empty;
                    gizmoButtonAIcon = null;
                    if (hexButtonGizmoA != null)
                    {
                        hexButtonGizmoA.SetIcon(null);
                    }
                    break;
                case ControlCenterSpriteRequestType.ButtonB:
                    _pendingButtonBRequesterId = Guid.Empty;
                    gizmoButtonBIcon = null;
                    if (hexButtonGizmoB != null)
                    {
                        hexButtonGizmoB.SetIcon(null);
                    }
                    break;
                case ControlCenterSpriteRequestType.SystemImage:
                    _pendingSystemImageRequesterId = Guid.Empty;
                    systemImage.sprite = fallbackSprite;
                    break;
            }
        }

        /// <summary>
        /// A null value is stored as an empty string, and an empty value switches back to the idle
        /// container.
        /// </summary>
        private void OnSpecialProcedureChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            specialProcedure = value ?? string.Empty;
            
            bool specialProcedureIsEmpty = specialProcedure.Length == 0;
            idleContainer.SetActive(specialProcedureIsEmpty);
            specialProcedureContainer.SetActive(!specialProcedureIsEmpty);
            
            if (!specialProcedureIsEmpty)
            {
                // Dispatched on every non-empty value received, including a repeat of the current
                // procedure name.
                Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>().Dispatch(moduleCanvasUi.ModuleIndex);
            }
            
            RefreshProcedureUi();
        }

        private void OnProgressChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // Clamped to [0,1] on receipt, e.g. 1.4 becomes 1 and -0.2 becomes 0.
            progress = Mathf.Clamp01(value);
            RefreshProcedureUi();
        }

        private void OnTasksChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // The list is cleared first, so a blank, "[]" or unparseable payload leaves no tasks
            // rather than the previous ones.
            _tasks.Clear();
            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, EmptyTaskListJson))
            {
                List<ControlCenterProcedureTask> deserializedTasks;
                if (JsonHelper.TryDeserializeObject(value, out deserializedTasks) && deserializedTasks != null)
                {
                    _tasks.AddRange(deserializedTasks);
                }
                else
                {
                    Debug.LogWarning($"[ControlCenterUi] Failed to deserialize Control Center tasks for ship {targetObjectId}.");
                }
            }

            RefreshProcedureUi();
        }

        private void OnCurrentTaskIndexChanged(int targetObjectId, int value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // Negative values become 0, e.g. -3 becomes 0; values past the task count are clamped
            // in RefreshProcedureUi.
            currentTaskIndex = Mathf.Max(0, value);
            RefreshProcedureUi();
        }

        private void RefreshProcedureUi()
        {
            // A blank procedure shows the idle title; otherwise the name is shown upper-case.
            string procedureTitleForUi = string.IsNullOrWhiteSpace(specialProcedure)
                ? IdleProcedureTitle
                : specialProcedure.ToUpperInvariant();
            procedureTitleText.SetText(procedureTitleForUi.ToUpperInvariant());
            procedureProgressSlider.value = Mathf.Clamp01(progress);

            // Clamping to Count, not Count - 1, lets the index mean "all done". With 3 tasks and
            // index 5, safeTaskIndex is 3: rows 0 to 2 are Completed and no visible row is Active.
            int safeTaskIndex = Mathf.Clamp(currentTaskIndex, 0, _tasks.Count);
            
            for (var i = 0; i < taskListItemUis.Count; i++)
            {
                ControlCenterTaskListItemUi taskListItemUi = taskListItemUis[i];
                var taskIsInUse = i < _tasks.Count;
                // Row i is shown only while a task exists at i, so a status set on a hidden row is
                // not visible.
                taskListItemUi.gameObject.SetActive(taskIsInUse);

                var status = ControlCenterTaskStatus.Pending;
                if (i < safeTaskIndex)
                {
                    status = ControlCenterTaskStatus.Completed;
                }
                else if (i == safeTaskIndex)
                {
                    status = ControlCenterTaskStatus.Active;
                }

                // Hidden rows receive empty text so stale task text is not kept.
                string taskText = i < _tasks.Count ? _tasks[i].displayText : string.Empty;
                taskListItemUi.UpdateUi(taskText, status);
            }
        }

        /// <summary>
        /// Each slider handler forwards the slider's integer value; the switch value in the payload
        /// stays false.
        /// </summary>
        private void OnSliderGizmoAChanged(int value)
        {
            SendGizmoStateUpdate(
                GizmoType.SliderA,
                sliderValue: value);
        }

        private void OnSliderGizmoBChanged(int value)
        {
            SendGizmoStateUpdate(
                GizmoType.SliderB,
                sliderValue: value);
        }

        private void OnSliderGizmoCChanged(int value)
        {
            SendGizmoStateUpdate(
                GizmoType.SliderC,
                sliderValue: value);
        }

        /// <summary>
        /// Each flip switch handler forwards the new switch state; the slider value in the payload
        /// stays 0.
        /// </summary>
        private void OnFlipSwitchGizmoAChanged(bool value)
        {
            SendGizmoStateUpdate(
                GizmoType.FlipSwitchA,
                switchValue: value);
        }

        private void OnFlipSwitchGizmoBChanged(bool value)
        {
            SendGizmoStateUpdate(
                GizmoType.FlipSwitchB,
                switchValue: value);
        }

        private void OnHexButtonGizmoAClicked()
        {
            // Button presses send only the gizmo type, so the slider and switch fields carry their
            // defaults of 0 and false.
            SendGizmoStateUpdate(GizmoType.ButtonA);
        }

        private void OnHexButtonGizmoBClicked()
        {
            SendGizmoStateUpdate(GizmoType.ButtonB);
        }
        
        /// <summary>
        /// Rebuilt from scratch on each Init, so mappings from earlier settings do not carry over.
        /// </summary>
        private void BuildKeyMappings()
        {
            _keyMappings.Clear();
            if (_settings?.keyPresses == null)
            {
                return;
            }

            foreach (KeyPressConfig keyPressConfig in _settings.keyPresses)
            {
                // Entries with no name or no key are skipped, since the name becomes the PressId
                // sent with the Cue.
                if (keyPressConfig == null
                    || string.IsNullOrWhiteSpace(keyPressConfig.name)
                    || string.IsNullOrWhiteSpace(keyPressConfig.key))
                {
                    continue;
                }

                string trimmedKeyString = keyPressConfig.key.Trim();
                // The trimmed key string may parse into several variants, each possibly needing
                // shift; a string that yields none is skipped.
                List<KeyParsingUtility.ParsedKey> parsedKeys = KeyParsingUtility.ParseFriendlyKeyVariants(trimmedKeyString);
                if (parsedKeys == null || parsedKeys.Count == 0)
                {
                    continue;
                }

                foreach (KeyParsingUtility.ParsedKey parsedKey in parsedKeys)
                {
                    _keyMappings.Add(new KeyMapping
                    {
                        Key = parsedKey.Key,
                        PressId = keyPressConfig.name,
                        RequireShift = parsedKey.RequireShift
                    });
                }
            }
        }

        /// <summary>
        /// Polls the keyboard each frame, and does nothing until Init has produced at least one
        /// mapping.
        /// </summary>
        private void Update()
        {
            if (_keyMappings == null || _keyMappings.Count == 0)
            {
                return;
            }

            // Either shift key counts as held.
            bool isShiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            foreach (KeyMapping keyMapping in _keyMappings)
            {
                if (!Input.GetKeyDown(keyMapping.Key))
                {
                    continue;
                }

                if (keyMapping.RequireShift && !isShiftHeld)
                {
                    continue;
                }

                // Overlap prevention:
                // If this mapping does NOT require shift, but a shift variant of the same KeyCode exists in the list,
                // and isShiftHeld is true, skip this non-shift mapping to prevent both from firing!
                if (!keyMapping.RequireShift && isShiftHeld)
                {
                    // For example, with mappings for "F" and shift+"F", pressing shift+F sends
                    // only the shift mapping's PressId.
                    bool hasShiftVariant = _keyMappings.Exists(k => k.Key == keyMapping.Key && k.RequireShift);
                    if (hasShiftVariant)
                    {
                        continue;
                    }
                }

                // One Cue is sent per matching mapping, so two mappings with the same key and
                // shift requirement both fire on one key press.
                SendGizmoStateUpdate(GizmoType.KeyPress, keyPressId: keyMapping.PressId);
            }
        }

        /// <summary>
        /// Every gizmo and key path ends here. Input that happens before both a ship id and a
        /// station name exist is dropped, not queued.
        /// </summary>
        private void SendGizmoStateUpdate(
            GizmoType gizmoType,
            int sliderValue = 0,
            bool switchValue = false,
            string keyPressId = null)
        {
            if (assignedShip == null || assignedShip.Id < 0 || string.IsNullOrWhiteSpace(_stationName))
            {
                return;
            }

            // All fields are sent every time, with unused ones at their defaults, and the Cue is
            // addressed to the assigned ship id.
            Cue.CreateAndExecute(
                "ControlCenter.SetGizmoState",
                new
                {
                    Station = _stationName,
                    GizmoType = gizmoType.ToString(),
                    SliderValue = sliderValue,
                    SwitchValue = switchValue,
                    KeyPressId = keyPressId
                },
                assignedShip.Id
            );
        }

        /// <summary>
        /// One key binding: the KeyCode to watch, the configured press name to send, and whether
        /// shift must be held.
        /// </summary>
        private class KeyMapping
        {
            public KeyCode Key;
            public string PressId;
            public bool RequireShift;
        }

        /// <summary>
        /// Selects which pending requester id and which visual a sprite request or reply belongs
        /// to; its name is also sent in the request as SpriteType.
        /// </summary>
        private enum ControlCenterSpriteRequestType : byte
        {
            ButtonA,
            ButtonB,
            SystemImage
        }
    }
}
