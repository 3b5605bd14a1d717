/*
 * Keeps the networked repair-crew state of one ship object: Mirror sync variables and sync
 * dictionaries hold the crew name, repair speed and each crew's assigned system, status and
 * help-request flag, and each change is re-broadcast as a local signal tagged with the object's
 * id. Global signals call the Command methods, which run on the server and drop requests aimed at
 * another object id. They either pass parsed JSON cues to the RepairCrewController or fetch a
 * sprite by path and stream it to the requesting connection through one of four
 * ChunkedSpriteTransferers. On the receiving side a completed transfer stores the sprite and
 * announces it by signal. Initialize must run on the server before the Commands are used, since
 * they read the config it stores.
 */
using System;
using System.IO;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Ship.CrewStations.Repairs;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Ship.Systems
{
    public partial class RepairCrewState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id tags every outgoing signal and is compared with the target id of each incoming
        /// one, because the Signals hub is global and every instance hears every request.
        /// </summary>
        [SerializeField]
        private IdentifiableObject spawnedObject;

        [SerializeField]
        private RepairCrewController repairCrewController;

        /// <summary>
        /// Assigned system per crew id; Initialize seeds each crew with an empty string, meaning no
        /// assignment yet.
        /// </summary>
        [SerializeField]
        private SyncDictionaryString assignedSystemsDict;

        /// <summary>
        /// Status text per crew id, seeded with "Idle" by Initialize.
        /// </summary>
        [SerializeField]
        private SyncDictionaryString repairCrewStatusDict;

        /// <summary>
        /// Help-request flag per crew id, seeded with false by Initialize.
        /// </summary>
        [SerializeField]
        private SyncDictionaryBool repairCrewHelpRequestedDict;

        [SyncVar(hook = nameof(CrewNameChangedHook))]
        [ReadOnly]
        [SerializeField]
        private string crewName;

        /// <summary>
        /// Replicated repair rate; it starts at the config's repairAmountPerSecond and
        /// CmdSetRepairSpeed can overwrite it.
        /// </summary>
        [SyncVar(hook = nameof(RepairSpeedChangedHook))]
        [ReadOnly]
        [SerializeField]
        private float repairSpeed;

        #region Repair Crew Sprite Management

        [Header("Repair Crew Sprite")]
        [SerializeField]
        private ChunkedSpriteTransferer repairCrewSpriteTransferer;

        /// <summary>
        /// Path used by the most recent crew sprite request handled on this instance.
        /// </summary>
        [ReadOnly]
        [SerializeField]
        private string repairCrewSpritePath;

        /// <summary>
        /// Last crew sprite delivered by the transferer; a null transfer leaves it unchanged.
        /// </summary>
        [ReadOnly]
        [SerializeField]
        private Sprite receivedRepairCrewSprite;

        #endregion Repair Crew Sprite Management

        #region Gizmo Button Sprite Management

        [Header("Gizmo Button Sprite")]
        [SerializeField]
        private ChunkedSpriteTransferer gizmoButtonSpriteTransferer;

        [ReadOnly]
        [SerializeField]
        private string gizmoButtonIconSpritePath;

        [ReadOnly]
        [SerializeField]
        private Sprite receivedGizmoButtonIconSprite;

        #endregion Gizmo Button Sprite Management

        #region Ship Sprite Management

        [Header("Ship Sprite")]
        [SerializeField]
        private ChunkedSpriteTransferer shipSpriteTransferer;

        [ReadOnly]
        [SerializeField]
        private string shipSpritePath;

        [ReadOnly]
        [SerializeField]
        private Sprite receivedShipSprite;

        #endregion Ship Sprite Management

        #region Walkability Mask Management

        [Header("Walkability Mask")]
        [SerializeField]
        private ChunkedSpriteTransferer walkabiltyMaskTransferer;

        [ReadOnly]
        [SerializeField]
        private string walkabilityMaskPath;

        [ReadOnly]
        [SerializeField]
        private Sprite receivedWalkabilityMask;

        #endregion Walkability Mask Management

        /// <summary>
        /// Stored by Initialize; the sprite and mask Commands read their paths from it, so they
        /// need Initialize to have run first.
        /// </summary>
        private Config.RepairsConfig _settings;

        /// <summary>
        /// Every subscription here has a matching removal in OnDestroy; one left behind would keep
        /// this destroyed object listening to global signals. Added and changed events share a
        /// hook, so listeners see a crew's first value the same way as later updates.
        /// </summary>
        private void Awake()
        {
            repairCrewSpriteTransferer.OnTransferCompleted += OnRepairCrewSpriteReceived;
            gizmoButtonSpriteTransferer.OnTransferCompleted += OnGizmoButtonSpriteReceived;
            shipSpriteTransferer.OnTransferCompleted += OnShipSpriteReceived;
            walkabiltyMaskTransferer.OnTransferCompleted += OnWalkabilityMaskReceived;

            assignedSystemsDict.OnItemChangedAction += AssignedSystemChangedHook;
            assignedSystemsDict.OnItemAddedAction += AssignedSystemChangedHook;

            repairCrewStatusDict.OnItemChangedAction += RepairCrewStatusChangedHook;
            repairCrewStatusDict.OnItemAddedAction += RepairCrewStatusChangedHook;

            repairCrewHelpRequestedDict.OnItemChangedAction += RepairCrewHelpRequestedChangedHook;
            repairCrewHelpRequestedDict.OnItemAddedAction += RepairCrewHelpRequestedChangedHook;

            Signals.Get<RequestRepairCrewSpriteCommandSignal>().AddListener(CmdRequestRepairCrewSprite);
            Signals
                .Get<RequestRepairGizmoButtonSpriteCommandSignal>()
                .AddListener(CmdRequestGizmoButtonIconSprite);
            Signals.Get<RequestRepairShipSpriteCommandSignal>().AddListener(CmdRequestRepairShipSprite);
            Signals.Get<RequestRepairWalkabilityMaskCommandSignal>().AddListener(CmdRequestWalkabilityMask);
            Signals.Get<AssignRepairCrewCommandSignal>().AddListener(CmdAssignRepairCrew);
            Signals.Get<SetRepairCrewStatusCommandSignal>().AddListener(CmdSetRepairCrewStatus);
            Signals.Get<FulfillRepairCrewHelpRequestCommandSignal>().AddListener(CmdFulfillRepairCrewHelpRequest);
            Signals.Get<SetRepairSpeedCommandSignal>().AddListener(CmdSetRepairSpeed);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        private void OnDestroy()
        {
            repairCrewSpriteTransferer.OnTransferCompleted -= OnRepairCrewSpriteReceived;
            gizmoButtonSpriteTransferer.OnTransferCompleted -= OnGizmoButtonSpriteReceived;
            shipSpriteTransferer.OnTransferCompleted -= OnShipSpriteReceived;
            walkabiltyMaskTransferer.OnTransferCompleted -= OnWalkabilityMaskReceived;

            assignedSystemsDict.OnItemChangedAction -= AssignedSystemChangedHook;
            assignedSystemsDict.OnItemAddedAction -= AssignedSystemChangedHook;

            repairCrewStatusDict.OnItemChangedAction -= RepairCrewStatusChangedHook;
            repairCrewStatusDict.OnItemAddedAction -= RepairCrewStatusChangedHook;

            repairCrewHelpRequestedDict.OnItemChangedAction -= RepairCrewHelpRequestedChangedHook;
            repairCrewHelpRequestedDict.OnItemAddedAction -= RepairCrewHelpRequestedChangedHook;

            Signals.Get<RequestRepairCrewSpriteCommandSignal>().RemoveListener(CmdRequestRepairCrewSprite);
            Signals
                .Get<RequestRepairGizmoButtonSpriteCommandSignal>()
                .RemoveListener(CmdRequestGizmoButtonIconSprite);
            Signals.Get<RequestRepairShipSpriteCommandSignal>().RemoveListener(CmdRequestRepairShipSprite);
            Signals.Get<RequestRepairWalkabilityMaskCommandSignal>().RemoveListener(CmdRequestWalkabilityMask);
            Signals.Get<AssignRepairCrewCommandSignal>().RemoveListener(CmdAssignRepairCrew);
            Signals.Get<SetRepairCrewStatusCommandSignal>().RemoveListener(CmdSetRepairCrewStatus);
            Signals.Get<FulfillRepairCrewHelpRequestCommandSignal>().RemoveListener(CmdFulfillRepairCrewHelpRequest);
            Signals.Get<SetRepairSpeedCommandSignal>().RemoveListener(CmdSetRepairSpeed);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        /// <summary>
        /// Replays all current state for one object id, so a listener that arrives late can catch
        /// up without waiting for a change.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            assignedSystemsDict.RefreshAllItems();
            repairCrewStatusDict.RefreshAllItems();
            repairCrewHelpRequestedDict.RefreshAllItems();
            // Passing the current value as both old and new fires the hooks without a change, so
            // listeners get the present name and speed again.
            CrewNameChangedHook(crewName, crewName);
            RepairSpeedChangedHook(repairSpeed, repairSpeed);
        }

        #region Crew Name

        /// <summary>
        /// Server-side setup: copies name and repair speed from the config and gives every crew
        /// known to the controller a default entry in all three dictionaries.
        /// </summary>
        internal void Initialize(Config.RepairsConfig repairsConfig)
        {
            _settings = repairsConfig;
            SetCrewName(_settings.repairCrewName);
            NetworkrepairSpeed = _settings.repairAmountPerSecond;

            // Seeding all three dictionaries per crew means later Set and TryGet calls find an
            // existing key for every crew the controller listed at this point.
            foreach (var crew in repairCrewController.RepairCrews)
            {
                assignedSystemsDict.Add(crew.CrewId, string.Empty);
                repairCrewStatusDict.Add(crew.CrewId, "Idle");
                repairCrewHelpRequestedDict.Add(crew.CrewId, false);
            }
        }

        /// <summary>
        /// Logs a warning and returns without writing when no server is active, the same guard
        /// every [Server] method in this class uses.
        /// </summary>
        [Server]
        private void SetCrewName(string value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::SetCrewName(System.String)' called when server was not active"
                );
                return;
            }
            // Writing through the network property replicates the name to clients, where
            // CrewNameChangedHook turns it into a signal.
            NetworkcrewName = value;
        }

        internal void CrewNameChangedHook(string oldValue, string newValue)
        {
            Signals.Get<RepairCrewNameChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion Crew Name

        #region Repair Crew Sprite

        /// <summary>
        /// As a Mirror Command a client call runs on the server; requiresAuthority = false lets any
        /// client send it, and Mirror fills sender with the calling connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestRepairCrewSprite(int targetObjectId, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            // Without a sender there is no connection to answer, so nothing is fetched.
            if (sender == null)
                return;

            // An empty config path means this ship has no crew sprite, so the request is quietly
            // dropped.
            if (string.IsNullOrEmpty(_settings.repairCrewSprite))
                return;

            repairCrewSpritePath = _settings.repairCrewSprite;
            // Whoever handles RequestCrewStationSpriteSignal resolves the sprite; the lambda
            // captures sender so the result is sent only to the client that asked.
            Signals
                .Get<RequestCrewStationSpriteSignal>()
                .Dispatch(repairCrewSpritePath, (sprite) => OnRepairCrewSpriteReceivedForTarget(sender, sprite));
        }

        [Server]
        private void OnRepairCrewSpriteReceivedForTarget(NetworkConnectionToClient target, Sprite sprite)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::OnRepairCrewSpriteReceivedForTarget(Mirror.NetworkConnectionToClient,UnityEngine.Sprite)' called when server was not active"
                );
                return;
            }
            if (target == null || sprite == null)
                return;

            // Forget starts the chunked send without awaiting it; the receiver learns of
            // completion through OnTransferCompleted, which lands in OnRepairCrewSpriteReceived.
            repairCrewSpriteTransferer.SendSpriteToTarget(target, sprite).Forget();
        }

        /// <summary>
        /// Runs where the transfer completes: it keeps the sprite and tells local listeners which
        /// object it belongs to.
        /// </summary>
        private void OnRepairCrewSpriteReceived(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Received null repair crew sprite transfer {transferId}."
                );
                return;
            }

            receivedRepairCrewSprite = sprite;
            Signals.Get<RepairCrewSpriteChangedSignal>().Dispatch(spawnedObject.Id, sprite);
        }

        #endregion Repair Crew Sprite

        #region Gizmo Button Icon

        /// <summary>
        /// Same flow as the crew sprite request, except the path comes from the client and must
        /// pass IsRelativeSpritePath before it is looked up.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestGizmoButtonIconSprite(
            int targetObjectId,
            string spritePath,
            NetworkConnectionToClient sender = null
        )
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (sender == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(spritePath))
            {
                return;
            }

            if (!IsRelativeSpritePath(spritePath))
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Ignoring gizmo button sprite request with invalid path '{spritePath}'."
                );
                return;
            }

            gizmoButtonIconSpritePath = spritePath;
            Signals
                .Get<RequestCrewStationSpriteSignal>()
                .Dispatch(
                    gizmoButtonIconSpritePath,
                    (sprite) => OnGizmoButtonIconReceivedForTarget(sender, sprite)
                );
        }

        /// <summary>
        /// Accepts only relative paths with no parent step: "icons/repair.png" passes, while
        /// "/icons/a.png" (rooted) and "icons/../a.png" (a ".." segment) return false.
        /// </summary>
        private static bool IsRelativeSpritePath(string path)
        {
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;

            if (Path.IsPathRooted(path))
                return false;

            // Splitting on both separators catches "a\..\b" as well as "a/../b"; only a segment
            // that is exactly ".." is rejected, so "..." or "x.." pass.
            foreach (var segment in path.Split('/', '\\'))
            {
                if (segment == "..")
                    return false;
            }

            return true;
        }

        [Server]
        private void OnGizmoButtonIconReceivedForTarget(NetworkConnectionToClient target, Sprite sprite)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::OnGizmoButtonIconReceivedForTarget(Mirror.NetworkConnectionToClient,UnityEngine.Sprite)' called when server was not active"
                );
                return;
            }
            if (target == null || sprite == null)
                return;

            gizmoButtonSpriteTransferer.SendSpriteToTarget(target, sprite).Forget();
        }

        /// <summary>
        /// Stores the received gizmo icon and signals it with this object's id; null transfers are
        /// logged and ignored.
        /// </summary>
        private void OnGizmoButtonSpriteReceived(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Received null gizmo button sprite transfer {transferId}."
                );
                return;
            }

            receivedGizmoButtonIconSprite = sprite;
            Signals.Get<RepairGizmoButtonSpriteChangedSignal>().Dispatch(spawnedObject.Id, sprite);
        }

        #endregion Gizmo Button Icon

        #region Repair Ship Sprite Management

        /// <summary>
        /// Same request flow as the crew sprite, using the config's shipSprite path and the ship
        /// transferer.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestRepairShipSprite(int targetObjectId, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (sender == null)
                return;

            if (string.IsNullOrEmpty(_settings.shipSprite))
                return;

            shipSpritePath = _settings.shipSprite;
            Signals
                .Get<RequestCrewStationSpriteSignal>()
                .Dispatch(shipSpritePath, (sprite) => OnRepairShipSpriteReceivedForTarget(sender, sprite));
        }

        [Server]
        private void OnRepairShipSpriteReceivedForTarget(NetworkConnectionToClient target, Sprite sprite)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::OnRepairShipSpriteReceivedForTarget(Mirror.NetworkConnectionToClient,UnityEngine.Sprite)' called when server was not active"
                );
                return;
            }
            if (target == null || sprite == null)
                return;

            shipSpriteTransferer.SendSpriteToTarget(target, sprite).Forget();
        }

        /// <summary>
        /// Stores the received ship sprite and announces it for this object id.
        /// </summary>
        private void OnShipSpriteReceived(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Received null ship sprite transfer {transferId}."
                );
                return;
            }

            receivedShipSprite = sprite;
            Signals.Get<RepairShipSpriteChangedSignal>().Dispatch(spawnedObject.Id, sprite);
        }

        #endregion Repair Ship Sprite Management

        #region Repair Walkability Mask Management

        /// <summary>
        /// Same request flow using the config's walkabilityMask; unlike the sprite requests, a
        /// missing path is logged.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestWalkabilityMask(int targetObjectId, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (sender == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(_settings.walkabilityMask))
            {
                Debug.LogWarning("[RepairCrewState] Walkability mask not set.");
                return;
            }

            walkabilityMaskPath = _settings.walkabilityMask;
            Signals
                .Get<RequestCrewStationSpriteSignal>()
                .Dispatch(walkabilityMaskPath, (sprite) => OnWalkabiltyMaskReceivedForTarget(sender, sprite));
        }

        [Server]
        private void OnWalkabiltyMaskReceivedForTarget(NetworkConnectionToClient target, Sprite sprite)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::OnWalkabiltyMaskReceivedForTarget(Mirror.NetworkConnectionToClient,UnityEngine.Sprite)' called when server was not active"
                );
                return;
            }
            if (target == null || sprite == null)
                return;

            walkabiltyMaskTransferer.SendSpriteToTarget(target, sprite).Forget();
        }

        /// <summary>
        /// Stores the received mask and announces it for this object id.
        /// </summary>
        private void OnWalkabilityMaskReceived(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Received null walkability mask transfer {transferId}."
                );
                return;
            }

            receivedWalkabilityMask = sprite;
            Signals.Get<RepairWalkabilityMaskChangedSignal>().Dispatch(spawnedObject.Id, sprite);
        }

        #endregion Repair Walkability Mask Management

        #region Repair Crew Management 

        /// <summary>
        /// Server-only write of one crew's assigned system; the change reaches listeners through
        /// AssignedSystemChangedHook.
        /// </summary>
        [Server]
        internal void SetRepairCrewAssignment(string crewId, string system)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::SetRepairCrewAssignment(System.String,System.String)' called when server was not active"
                );
                return;
            }
            assignedSystemsDict.Set(crewId, system);
        }

        /// <summary>
        /// The parsed cue goes to the controller instead of being written to assignedSystemsDict
        /// here; note the controller takes system first and crew id second.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdAssignRepairCrew(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<AssignRepairCrewCue>(data, out var cue))
            {
                repairCrewController.AssignRepairCrew(cue.system, cue.crewId);
            }
            else
            {
                Debug.LogError("[RepairCrewState] Failed to parse Assign Repair Crew cue: " + data);
            }
        }

        /// <summary>
        /// Server-only write of one crew's status text; listeners hear it through
        /// RepairCrewStatusChangedHook.
        /// </summary>
        [Server]
        internal void SetRepairCrewStatus(string crewId, string status)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::SetRepairCrewStatus(System.String,System.String)' called when server was not active"
                );
                return;
            }
            repairCrewStatusDict.Set(crewId, status);
        }

        /// <summary>
        /// Clients cannot set a status directly: the cue is parsed, checked, and turned into an
        /// arrival notice for the controller.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetRepairCrewStatus(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (!JsonHelper.TryDeserializeObject<SetRepairCrewStatusCue>(data, out var cue))
            {
                Debug.LogError("[RepairCrewState] Failed to parse repair crew status cue: " + data);
                return;
            }

            // Parsing ignores case, so "repairing" matches; IsDefined also rejects a numeric
            // string such as "42" that TryParse accepts but that names no member.
            if (!Enum.TryParse(cue.status, true, out RepairCrewStatus status) || !Enum.IsDefined(typeof(RepairCrewStatus), status))
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Ignoring unknown repair crew status '{cue.status}' for crew '{cue.crewId}'."
                );
                return;
            }

            // Repairing is the only transition a client may request; any other valid status is
            // logged and dropped.
            if (status != RepairCrewStatus.Repairing)
            {
                Debug.LogWarning(
                    $"[RepairCrewState] Ignoring unsupported client-side repair crew status transition '{status}' for crew '{cue.crewId}'."
                );
                return;
            }

            repairCrewController.NotifyRepairCrewArrived(cue.crewId);
        }

        /// <summary>
        /// Relays each added or changed assignment as a signal with this object's id, the crew id
        /// and the system.
        /// </summary>
        private void AssignedSystemChangedHook(string key, string value)
        {
            Signals.Get<RepairCrewAssignmentChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }

        /// <summary>
        /// Relays each added or changed status as a signal with this object's id, the crew id and
        /// the status text.
        /// </summary>
        private void RepairCrewStatusChangedHook(string key, string value)
        {
            Signals.Get<RepairCrewStatusChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }

        #endregion Repair Crew Management

        #region Repair Crew Help Requests

        /// <summary>
        /// Server-only write of one crew's help-request flag.
        /// </summary>
        [Server]
        internal void SetRepairCrewHelpRequested(string crewId, bool value)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void VALVATOR.Ship.Systems.RepairCrewState::SetRepairCrewHelpRequested(System.String,System.Boolean)' called when server was not active"
                );
                return;
            }

            repairCrewHelpRequestedDict.Set(crewId, value);
        }

        /// <summary>
        /// Returns false when the crew id has no entry or its flag is false, and the default false
        /// when no server is active.
        /// </summary>
        [Server]
        internal bool IsRepairCrewHelpRequested(string crewId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Boolean VALVATOR.Ship.Systems.RepairCrewState::IsRepairCrewHelpRequested(System.String)' called when server was not active"
                );
                return default;
            }

            return repairCrewHelpRequestedDict.TryGet(crewId, out var value) && value;
        }

        /// <summary>
        /// Passes the crew id from the JSON cue to the controller, which decides what fulfilling
        /// the request means.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdFulfillRepairCrewHelpRequest(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (!JsonHelper.TryDeserializeObject<FulfillRepairCrewHelpRequestCue>(data, out var cue))
            {
                Debug.LogError(
                    "[RepairCrewState] Failed to parse fulfill repair crew help request cue: " + data
                );
                return;
            }

            repairCrewController.FulfillRepairCrewHelpRequest(cue.crewId);
        }

        /// <summary>
        /// Relays each help-flag change as a signal with this object's id, the crew id and the new
        /// flag.
        /// </summary>
        private void RepairCrewHelpRequestedChangedHook(string key, bool value)
        {
            Signals.Get<RepairCrewHelpRequestedChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }

        #endregion Repair Crew Help Requests

        #region Repair Speed Management

        /// <summary>
        /// The controller is updated before the SyncVar, so both hold the new rate once the Command
        /// returns; the value is used as parsed.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetRepairSpeed(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                repairCrewController.SetRepairSpeed(cue.value);
                NetworkrepairSpeed = cue.value;
            }
            else
            {
                Debug.LogError("[RepairCrewState] Failed to parse Set Repair Speed cue: " + data);
            }
        }

        /// <summary>
        /// Only the new value is signalled, so listeners cannot tell a real change from a
        /// RefreshHooks replay.
        /// </summary>
        private void RepairSpeedChangedHook(float oldValue, float newValue)
        {
            Signals.Get<RepairSpeedChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion Repair Speed Management

        /// <summary>
        /// Payload parsed from the JSON string of CmdAssignRepairCrew, for example
        /// {"system":"X","crewId":"A"}.
        /// </summary>
        [Serializable]
        public class AssignRepairCrewCue
        {
            public string system;
            public string crewId;
        }

        /// <summary>
        /// Payload for CmdSetRepairCrewStatus; status is matched without regard to case against
        /// RepairCrewStatus names.
        /// </summary>
        [Serializable]
        public class SetRepairCrewStatusCue
        {
            public string crewId;
            public string status;
        }

        /// <summary>
        /// Payload for CmdFulfillRepairCrewHelpRequest, carrying only the crew id.
        /// </summary>
        [Serializable]
        public class FulfillRepairCrewHelpRequestCue
        {
            public string crewId;
        }
    }
}
