/*
 * Keeps one ship's crew-station roster and per-station status (connected, logged in, health,
 * overlay, module list and image paths) in step between the Mirror server and its clients, and
 * answers status queries from other systems. The server fills the synced name list and synced
 * dictionaries in Initialize or through commands raised by signals. Every peer mirrors those
 * collections into the local crewStationDetails through add/change handlers that then broadcast
 * signals. Images travel separately: a client asks for one by transfer id, the server registers
 * the sprite type on that client, loads the sprite and streams it through the chunked transferer.
 * The completion handler then routes it by the registered type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Config.CrewStations;
using VALVATOR.Networking;
using EditorAttributes;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;
using JsonConverter = Newtonsoft.Json.JsonConverter;

namespace VALVATOR.Ship.CrewStations
{
    public partial class CrewStationState : NetworkBehaviour
    {
        // ── local data ────────────────────────────────────────────────
        [Space(10)]
        [SerializeField] private SerializedDictionary<string, CrewStationDetails> crewStationDetails = new();

        // pending image transfers (reassembled chunk → relevant type)
        private readonly Dictionary<Guid, CrewStationSpriteType> _pendingTransferTypes = new();

        // pending station selection image transfers
        private readonly Dictionary<Guid, string> _stationSelectionImageTransferIds = new();

        // ── networking stuff (stuff to help with syncing crewStationDetails) ──────────────────────────────
        [SerializeField] private IdentifiableObject spawnedObject;

        /// <summary>
        /// Receives the set, modify, modify-random and modify-all health requests from the health
        /// commands and is initialized after the roster is built.
        /// </summary>
        [SerializeField] private CrewStationHealthController stationHealthController;

        /// <summary>
        /// Ordered station names; adding a name is what creates the local crewStationDetails entry
        /// on each peer.
        /// </summary>
        [SerializeField] private SyncListString stationNameList;
        /// <summary>
        /// Per-station connected flag; a station may only log in or take an overlay while this is
        /// true or absent.
        /// </summary>
        [SerializeField] private SyncDictionaryBool connectedDictionary;
        /// <summary>
        /// Per-station logged-in flag, read by the count and state queries at the end of this
        /// class.
        /// </summary>
        [SerializeField] private SyncDictionaryBool loggedInDictionary;
        /// <summary>
        /// Per-station health value, reported onward through CrewStationHealthChangedSignal.
        /// </summary>
        [SerializeField] private SyncDictionaryFloat healthDictionary;
        /// <summary>
        /// Per-station overlay string, set individually or for all stations at once.
        /// </summary>
        [SerializeField] private SyncDictionaryString overlayDictionary;
        /// <summary>
        /// Per-station module list as JSON written with CrewStationModuleConfigJsonConverter, with
        /// "[]" if serialization failed.
        /// </summary>
        [SerializeField] private SyncDictionaryString moduleJsonDataDictionary;
        /// <summary>
        /// Per-station CrewStationStaticDetails as JSON (image paths and the no-controls flag),
        /// with "{}" if serialization failed.
        /// </summary>
        [SerializeField] private SyncDictionaryString stationStaticDetailsJsonDictionary;

        /// <summary>
        /// Synced setting whose hook broadcasts AllowMenuButtonOnCrewStationsChangedSignal; the
        /// server seeds it from PlayerPrefs in Initialize.
        /// </summary>
        [Header("Settings")]
        [SyncVar(hook = nameof(AllowMenuButtonChangedHook))] [SerializeField] private bool allowMenuButton;

        /// <summary>
        /// Streams sprites to a single client in chunks; its completion event drives
        /// OnSpriteTransferCompleted on the receiving side.
        /// </summary>
        [Header("Logo")]
        [SerializeField] private ChunkedSpriteTransferer spriteTransferer;
        /// <summary>
        /// Last sprite any transfer delivered, shown read-only in the inspector; it is set even
        /// when the transfer has no registered type.
        /// </summary>
        [SerializeField] [ReadOnly] private Sprite receivedSprite;

        /// <summary>
        /// Hooks every sync-collection callback and signal listener up front, so that values
        /// delivered once the object is live reach a handler. Commands are wired straight to
        /// signals, so raising a command signal on a client sends the request to the server.
        /// </summary>
        private void Awake()
        {
            // Completed chunk transfers must be routed by type, which OnSpriteTransferCompleted
            // looks up in _pendingTransferTypes.
            spriteTransferer.OnTransferCompleted += OnSpriteTransferCompleted;
            
            stationNameList.StringList.OnAdd += OnStationNameAdded;
            stationNameList.StringList.OnSet += OnStationNameChanged;
            stationNameList.StringList.OnClear += OnStationNamesCleared;

            connectedDictionary.OnItemAddedAction += OnConnectedChanged;
            connectedDictionary.OnItemChangedAction += OnConnectedChanged;
            loggedInDictionary.OnItemAddedAction += OnLoggedInChanged;
            loggedInDictionary.OnItemChangedAction += OnLoggedInChanged;
            healthDictionary.OnItemAddedAction += OnHealthChanged;
            healthDictionary.OnItemChangedAction += OnHealthChanged;
            overlayDictionary.OnItemAddedAction += OnOverlayChanged;
            overlayDictionary.OnItemChangedAction += OnOverlayChanged;
            moduleJsonDataDictionary.OnItemAddedAction += OnModuleDataChanged;
            moduleJsonDataDictionary.OnItemChangedAction += OnModuleDataChanged;
            stationStaticDetailsJsonDictionary.OnItemAddedAction += OnStationStaticDetailsJsonChanged;
            stationStaticDetailsJsonDictionary.OnItemChangedAction += OnStationStaticDetailsJsonChanged;

            // Image requests; the module icon signal goes through an adapter because its payload
            // is a tuple that has to be unpacked into command arguments.
            Signals.Get<RequestHeaderImageCommandSignal>().AddListener(CmdRequestHeaderImage);
            Signals.Get<RequestLoginImageCommandSignal>().AddListener(CmdRequestLoginImage);
            Signals.Get<RequestModuleIconCommandSignal>().AddListener(OnRequestModuleIconCommandSignal);

            // Status-changing requests, each forwarded as a requiresAuthority-free command
            // carrying the target object id and a JSON cue.
            Signals.Get<SetCrewStationConnectedCommandSignal>().AddListener(CmdSetStationConnected);
            Signals.Get<SetCrewStationLoggedInCommandSignal>().AddListener(CmdSetStationLoggedIn);
            Signals.Get<SetCrewStationHealthCommandSignal>().AddListener(CmdSetStationHealth);
            Signals.Get<ModifyCrewStationHealthCommandSignal>().AddListener(CmdModifyStationHealth);
            Signals.Get<ModifyRandomCrewStationHealthCommandSignal>().AddListener(CmdModifyRandomStationHealth);
            Signals.Get<ModifyAllCrewStationHealthCommandSignal>().AddListener(CmdModifyAllStationHealth);
            Signals.Get<SetCrewStationOverlayCommandSignal>().AddListener(CmdSetStationOverlay);
            Signals.Get<SetAllCrewStationOverlaysCommandSignal>().AddListener(CmdSetAllStationOverlays);
            // Server-side disconnect notice, used to mark stations held by that connection as
            // disconnected.
            Signals.Get<ServerOnClientDisconnected>().AddListener(OnClientDisconnected);

            // Query signals answered by callback from this peer's current synced state.
            Signals.Get<RequestCrewStationLoggedInStateSignal>().AddListener(OnCrewStationLoggedInStateRequested);
            Signals.Get<RequestCrewStationLoggedInCountSignal>().AddListener(OnCrewStationLoggedInCountRequested);
            Signals.Get<RequestCrewStationConnectedCountSignal>().AddListener(OnCrewStationConnectedCountRequested);
            Signals.Get<RequestCrewStationModuleAvailableSignal>().AddListener(OnCrewStationModuleAvailableRequested);

            // Lets another system ask this object to replay its current values through the change
            // handlers.
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        /// <summary>
        /// Detaches exactly the handlers added in Awake so the global signal hub and the sync
        /// collections hold no references to a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            spriteTransferer.OnTransferCompleted -= OnSpriteTransferCompleted;
            
            // Drops any image transfer types still waiting; a transfer finishing after this has no
            // type to route by.
            _pendingTransferTypes.Clear();

            stationNameList.StringList.OnAdd -= OnStationNameAdded;
            stationNameList.StringList.OnSet -= OnStationNameChanged;
            stationNameList.StringList.OnClear -= OnStationNamesCleared;
            
            connectedDictionary.OnItemAddedAction -= OnConnectedChanged;
            connectedDictionary.OnItemChangedAction -= OnConnectedChanged;

            loggedInDictionary.OnItemAddedAction -= OnLoggedInChanged;
            loggedInDictionary.OnItemChangedAction -= OnLoggedInChanged;
            
            healthDictionary.OnItemAddedAction -= OnHealthChanged;
            healthDictionary.OnItemChangedAction -= OnHealthChanged;

            overlayDictionary.OnItemAddedAction -= OnOverlayChanged;
            overlayDictionary.OnItemChangedAction -= OnOverlayChanged;

            moduleJsonDataDictionary.OnItemAddedAction -= OnModuleDataChanged;
            moduleJsonDataDictionary.OnItemChangedAction -= OnModuleDataChanged;

            stationStaticDetailsJsonDictionary.OnItemAddedAction -= OnStationStaticDetailsJsonChanged;
            stationStaticDetailsJsonDictionary.OnItemChangedAction -= OnStationStaticDetailsJsonChanged;
            
            Signals.Get<RequestHeaderImageCommandSignal>().RemoveListener(CmdRequestHeaderImage);
            Signals.Get<RequestLoginImageCommandSignal>().RemoveListener(CmdRequestLoginImage);
            Signals.Get<RequestModuleIconCommandSignal>().RemoveListener(OnRequestModuleIconCommandSignal);

            Signals.Get<SetCrewStationConnectedCommandSignal>().RemoveListener(CmdSetStationConnected);
            Signals.Get<SetCrewStationLoggedInCommandSignal>().RemoveListener(CmdSetStationLoggedIn);
            Signals.Get<SetCrewStationHealthCommandSignal>().RemoveListener(CmdSetStationHealth);
            Signals.Get<ModifyCrewStationHealthCommandSignal>().RemoveListener(CmdModifyStationHealth);
            Signals.Get<ModifyRandomCrewStationHealthCommandSignal>().RemoveListener(CmdModifyRandomStationHealth);
            Signals.Get<ModifyAllCrewStationHealthCommandSignal>().RemoveListener(CmdModifyAllStationHealth);
            Signals.Get<SetCrewStationOverlayCommandSignal>().RemoveListener(CmdSetStationOverlay);
            Signals.Get<SetAllCrewStationOverlaysCommandSignal>().RemoveListener(CmdSetAllStationOverlays);
            Signals.Get<ServerOnClientDisconnected>().RemoveListener(OnClientDisconnected);

            Signals.Get<RequestCrewStationLoggedInStateSignal>().RemoveListener(OnCrewStationLoggedInStateRequested);
            Signals.Get<RequestCrewStationLoggedInCountSignal>().RemoveListener(OnCrewStationLoggedInCountRequested);
            Signals.Get<RequestCrewStationConnectedCountSignal>().RemoveListener(OnCrewStationConnectedCountRequested);
            Signals.Get<RequestCrewStationModuleAvailableSignal>().RemoveListener(OnCrewStationModuleAvailableRequested);

            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        /// <summary>
        /// Re-fires every add/change callback with current values so listeners that subscribed late
        /// see the same signals they would have seen live. It returns at once when the signal
        /// targets a different object.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Re-trigger item-change callbacks so UI can react after onsend resends values to late observers.

            stationNameList.RefreshAllItems();

            // The name list is refreshed first so crewStationDetails has an entry for each name
            // before the dictionaries' handlers index it.
            connectedDictionary.RefreshAllItems();
            loggedInDictionary.RefreshAllItems();
            healthDictionary.RefreshAllItems();
            overlayDictionary.RefreshAllItems();
            
            moduleJsonDataDictionary.RefreshAllItems();
            stationStaticDetailsJsonDictionary.RefreshAllItems();
            
            // The hook ignores oldValue, so passing the current value twice simply re-broadcasts
            // the setting.
            AllowMenuButtonChangedHook(allowMenuButton, allowMenuButton);
        }

        /// <summary>
        /// Server-only rebuild of the whole roster from config. Everything is cleared first, so
        /// calling it again replaces the roster instead of appending to it.
        /// </summary>
        [Server]
        public void Initialize(List<CrewStationConfig> stations)
        {
            stationNameList.Clear();
            connectedDictionary.Clear();
            loggedInDictionary.Clear();
            healthDictionary.Clear();
            overlayDictionary.Clear();
            moduleJsonDataDictionary.Clear();
            stationStaticDetailsJsonDictionary.Clear();
            
            crewStationDetails.Clear();
            
            // Stored preference defaults to 1 when absent, so the menu button is allowed unless
            // the key holds another value such as 0.
            NetworkallowMenuButton = PlayerPrefs.GetInt("Allow Menu Button on Crew Stations", 1) == 1;

            foreach (var stationConfig in stations)
            {
                // A nameless station cannot be a dictionary key, so it is skipped and every
                // per-station collection stays keyed by the same names.
                if (string.IsNullOrEmpty(stationConfig.name))
                {
                    Debug.LogWarning($"[CrewStationManager] Skipping crew station with empty name.");
                    continue;
                }

                // The name goes in before any dictionary entry because the dictionaries' change
                // handlers write into crewStationDetails[stationName], which only the name-list
                // handler creates.
                stationNameList.Add(stationConfig.name);
                // A station without station controls starts connected and logged in, since it
                // never sends those states itself; other stations start disconnected and logged
                // out.
                connectedDictionary.Add(stationConfig.name, stationConfig.noStationControls);
                loggedInDictionary.Add(stationConfig.name, stationConfig.noStationControls);
                healthDictionary.Add(stationConfig.name, stationConfig.defaultHealth);
                overlayDictionary.Add(stationConfig.name, stationConfig.defaultOverlay);
                
                // Image paths and the no-controls flag travel as one JSON string per station
                // rather than as separate synced fields.
                var staticDetailsSuccess = JsonHelper.TrySerializeObject(new CrewStationStaticDetails
                {
                    headerImagePath = stationConfig.headerImagePath,
                    loginImagePath = stationConfig.loginImagePath,
                    stationSelectionImagePath = stationConfig.stationSelectionImagePath,
                    noStationControls = stationConfig.noStationControls
                }, out var staticDetailsJson);

                if (staticDetailsSuccess)
                {
                    stationStaticDetailsJsonDictionary.Add(stationConfig.name, staticDetailsJson);
                }
                else
                {
                    Debug.LogWarning($"[CrewStationManager] Failed to serialize static details for station: {stationConfig.name}");
                    // Fallback keeps the key present on every peer; "{}" deserializes to an object
                    // whose paths are null.
                    stationStaticDetailsJsonDictionary.Add(stationConfig.name, "{}");
                }

                // Module configs need the custom converter both here and in OnModuleDataChanged,
                // so the same converter type must be used on both sides.
                var converter = new CrewStationModuleConfigJsonConverter();
                var success = JsonHelper.TrySerializeObject(stationConfig.modules, out var json, converter);
                if (success)
                {
                    moduleJsonDataDictionary.Add(stationConfig.name, json);
                }
                else
                {
                    Debug.LogWarning($"[CrewStationManager] Failed to serialize modules for station: {stationConfig.name}");
                    // An empty JSON array keeps the station present with no modules; on the server
                    // ValidateModules then warns that it has none.
                    moduleJsonDataDictionary.Add(stationConfig.name, "[]");
                }
            }

            // Called only after every station's health entry exists.
            stationHealthController.Initialize();
        }

        /// <summary>
        /// Each client asks for every station's selection image as soon as it starts, keeping the
        /// generated id locally so the reply can be matched back to its station.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            foreach (var stationName in GetAllStationNames())
            {
                var transferId = Guid.NewGuid();
                // Stored before the command is sent so the mapping exists no matter how soon the
                // transfer completes.
                _stationSelectionImageTransferIds[transferId] = stationName;
                // The client-generated id is reused by the server as the transfer id, which ties
                // this map, _pendingTransferTypes and the completed transfer together.
                CmdRequestStationSelectionImage(spawnedObject.Id, stationName, transferId);
            }
        }

        public CrewStationDetails GetStationDetailsByName(string stationName)
        {
            // Returns null for an unknown station, which the image commands use as their name
            // check.
            return crewStationDetails.GetValueOrDefault(stationName);
        }

        public List<string> GetAllStationNames()
        {
            // Returns a new list, so callers can keep or change it without affecting the synced
            // list.
            return stationNameList.StringList.AsValueEnumerable().ToList();
        }

        /// <summary>
        /// True only when a station that is both connected and logged in lists a module with this
        /// id, compared ordinal and case-insensitive, so "Navigation" matches "navigation".
        /// </summary>
        [Server]
        public bool IsModuleLoggedIn(string moduleId)
        {
            foreach (var station in crewStationDetails.Values)
            {
                if (station.connected && station.loggedIn)
                {
                    foreach (var module in station.modules)
                    {
                        if (module.id.Equals(moduleId, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Marks disconnected every station whose recorded connection id matches;
        /// SetStationConnected also logs each one out first.
        /// </summary>
        [Server]
        private void OnClientDisconnected(int connectionId)
        {
            foreach (var (stationName, station) in crewStationDetails)
            {
                if (station.connectionId == connectionId)
                {
                    SetStationConnected(stationName, false);
                }
            }
        }

        /// <summary>
        /// Creates the local entry for a newly synced name unless one already exists, so a repeated
        /// name keeps its first entry and its state.
        /// </summary>
        private void OnStationNameAdded(int index)
        {
            var stationName = stationNameList.StringList[index];
            if (!crewStationDetails.ContainsKey(stationName))
            {
                crewStationDetails[stationName] = new CrewStationDetails
                {
                    name = stationName
                };
            }
        }

        /// <summary>
        /// Only ensures the new name has an entry; the entry under the replaced name stays in
        /// crewStationDetails.
        /// </summary>
        private void OnStationNameChanged(int index, string oldValue)
        {
            var stationName = stationNameList.StringList[index];
            if (!crewStationDetails.ContainsKey(stationName))
            {
                crewStationDetails[stationName] = new CrewStationDetails
                {
                    name = stationName
                };
            }
        }

        /// <summary>
        /// Clearing the name list wipes the local details as well, matching the full reset in
        /// Initialize.
        /// </summary>
        private void OnStationNamesCleared()
        {
            crewStationDetails.Clear();
        }

        /// <summary>
        /// Copies synced image paths and the no-controls flag onto the local entry, then broadcasts
        /// the flag. Nothing is copied or sent for a station this peer does not know yet.
        /// </summary>
        private void OnStationStaticDetailsJsonChanged(string stationName, string json)
        {
            var success = JsonHelper.TryDeserializeObject<CrewStationStaticDetails>(json, out var staticDetails);
            if (success)
            {
                if (!crewStationDetails.TryGetValue(stationName, out var station)) return;
                station.headerImagePath = staticDetails.headerImagePath;
                station.loginImagePath = staticDetails.loginImagePath;
                station.stationSelectionImagePath = staticDetails.stationSelectionImagePath;
                station.noStationControls = staticDetails.noStationControls;

                Signals.Get<CrewStationNoControlsChangedSignal>().Dispatch(spawnedObject.Id, stationName, station.noStationControls);
            }
            else
            {
                Debug.LogWarning($"[CrewStationManager] Failed to deserialize static details for station: {stationName}");
            }
        }
        
        /// <summary>
        /// Stores a finished station-selection sprite on the station recorded for this transfer id
        /// in OnStartClient, consuming the mapping.
        /// </summary>
        private void OnStationSelectionImageReceived(Guid transferId, Sprite value)
        {
            var stationName = _stationSelectionImageTransferIds[transferId] ?? string.Empty;
            _stationSelectionImageTransferIds.Remove(transferId);
            if (string.IsNullOrEmpty(stationName))
            {
                Debug.LogWarning($"[CrewStationState] Received completed image transfer {transferId} with no station name.");
                return;
            }
            crewStationDetails[stationName].stationSelectionSprite = value;
        }

        /// <summary>
        /// Replaces the local module list whenever the synced JSON changes. On the server the
        /// parsed list is also checked, even for a station missing from crewStationDetails.
        /// </summary>
        private void OnModuleDataChanged(string stationName, string moduleJson)
        {
            var converter = new CrewStationModuleConfigJsonConverter();
            var success = JsonHelper.TryDeserializeObject(moduleJson, out List<CrewStationModuleConfig> modules, converter);

            if (success)
            {
                if (crewStationDetails.TryGetValue(stationName, out var station))
                {
                    station.modules = modules;
                }

                if (isServer)
                    ValidateModules(stationName, modules);
            }
            else
            {
                Debug.LogWarning($"[CrewStationManager] Failed to deserialize module data for station: {stationName}");
            }
        }

        /// <summary>
        /// Only logs problems; the module list is neither changed nor rejected.
        /// </summary>
        [Server]
        private void ValidateModules(string stationName, List<CrewStationModuleConfig> modules)
        {
            if (modules == null || modules.Count == 0)
            {
                Debug.LogWarning($"[CrewStationManager] Station '{stationName}' has no modules defined.");
                return;
            }

            foreach (var module in modules)
            {
                // A module without an id gets no further checks, since the settings check switches
                // on the id.
                if (string.IsNullOrEmpty(module.id))
                {
                    Debug.LogError($"[CrewStationManager] Module in station '{stationName}' has empty or null id!");
                    continue;
                }

                if (string.IsNullOrEmpty(module.label))
                {
                    Debug.LogWarning($"[CrewStationManager] Module '{module.id}' in station '{stationName}' has no label.");
                }

                if (module.HasSettings())
                {
                    ValidateModuleSettings(stationName, module);
                }
            }
        }

        /// <summary>
        /// Only navigation and weapons modules have their settings checked; any other id passes
        /// silently. A null result from GetSettings is reported as a deserialization failure.
        /// </summary>
        [Server]
        private static void ValidateModuleSettings(string stationName, CrewStationModuleConfig module)
        {
            // Lower-casing makes the match case-insensitive, so "Weapons" and "WEAPONS" both reach
            // the weapons case.
            switch (module.id.ToLower())
            {
                case "navigation":
                {
                    var nav = module.GetSettings<NavigationModuleSettings>();
                    if (nav == null)
                        Debug.LogError($"[CrewStationManager] Failed to deserialize Navigation settings for station '{stationName}'");
                    break;
                }
                case "weapons":
                {
                    var weapons = module.GetSettings<WeaponsModuleSettings>();
                    if (weapons == null)
                        Debug.LogError($"[CrewStationManager] Failed to deserialize weapons settings for station '{stationName}'");
                    break;
                }
            }
        }

        /// <summary>
        /// SyncVar hook and RefreshHooks target; broadcasts only the new value, tagged with this
        /// object's id.
        /// </summary>
        private void AllowMenuButtonChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<AllowMenuButtonOnCrewStationsChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        // ── header image transfer ────────────────────────────────────────────────
        [Command(requiresAuthority = false)]
        private void CmdRequestHeaderImage(int targetObjectId, string stationName, NetworkConnectionToClient sender = null)
        {
            // Commands are raised from global signals, so each one must check that it targets this
            // object.
            if (spawnedObject.Id != targetObjectId) return;

            // ignore command if the sender isn't a valid connection (shouldn't happen since authority=false, but just in case)
            if (sender == null) return;

            // validate station name
            var stationConfig = GetStationDetailsByName(stationName);
            // Requests for a station this server doesn't know are dropped without a reply.
            if (stationConfig == null) return;

            var imagePath = stationConfig.headerImagePath;
            // An empty path only logs; the load request is still sent and its outcome decides the
            // reply.
            if (string.IsNullOrEmpty(imagePath))
            {
                Debug.LogWarning($"[CrewStationState] Received request for header image from connection {sender.connectionId} for station '{stationName}' but no header image path is set.");
            }

            var transferId = Guid.NewGuid();

            // Send a transfer-scoped handoff (instead of relying on shared syncvar/global queue).
            TargetRegisterTransferType(sender, transferId, CrewStationSpriteType.Header);

            // The loader gets a callback, not a return value; the local function captures the
            // sender and transfer id so the loaded sprite goes back to the client that asked.
            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(imagePath, OnHeaderImageLoaded);
            return;

            void OnHeaderImageLoaded(Sprite sprite) => OnHeaderImageReceivedForTarget(sender, transferId, sprite);
        }

        /// <summary>
        /// Sends the loaded sprite to one client, or, if loading gave null, tells that client to
        /// drop the type it registered so no entry is left behind.
        /// </summary>
        [Server]
        private void OnHeaderImageReceivedForTarget(NetworkConnectionToClient target, Guid transferId, Sprite sprite)
        {
            if (target == null) return;

            if (sprite == null)
            {
                TargetUnregisterTransferType(target, transferId);
                return;
            }

            spriteTransferer.SendSpriteToTarget(target, sprite, transferId).Forget();
        }

        /// <summary>
        /// Runs only on the target client and records how the matching completed transfer must be
        /// routed.
        /// </summary>
        [TargetRpc]
        private void TargetRegisterTransferType(NetworkConnectionToClient target, Guid transferId, CrewStationSpriteType spriteType)
        {
            _pendingTransferTypes[transferId] = spriteType;
        }

        /// <summary>
        /// Runs on the target client to discard a registration whose sprite will never arrive.
        /// </summary>
        [TargetRpc]
        private void TargetUnregisterTransferType(NetworkConnectionToClient target, Guid transferId)
        {
            _pendingTransferTypes.Remove(transferId);
        }

        /// <summary>
        /// Client-side end of every image transfer: finds the registered type, removes it so each
        /// id is used once, and dispatches by type. Null sprites and ids never registered are
        /// logged and dropped.
        /// </summary>
        private void OnSpriteTransferCompleted(Guid transferId, Guid requesterId, Sprite sprite)
        {
            if (sprite == null)
            {
                Debug.LogWarning($"[CrewStationState] Received null image transfer {transferId}.");
                return;
            }
            
            receivedSprite = sprite;

            if (!_pendingTransferTypes.TryGetValue(transferId, out var type))
            {
                Debug.LogWarning($"[CrewStationState] Received completed image transfer {transferId} with no registered type.");
                return;
            }

            _pendingTransferTypes.Remove(transferId);

            switch (type)
            {
                // Header and login images are broadcast per object, not per station.
                case CrewStationSpriteType.Header:
                    Signals.Get<HeaderImageChangedSignal>().Dispatch(spawnedObject.Id, sprite);
                    break;
                case CrewStationSpriteType.Login:
                    Signals.Get<LoginImageChangedSignal>().Dispatch(spawnedObject.Id, sprite);
                    break;
                // Station selection images are stored on the matching station instead of being
                // broadcast.
                case CrewStationSpriteType.StationSelection:
                    OnStationSelectionImageReceived(transferId, sprite);
                    break;
                // The transfer id is passed along because the requester supplied it and uses it to
                // recognise its icon.
                case CrewStationSpriteType.ModuleIcon:
                    Signals.Get<ModuleIconChangedSignal>().Dispatch(spawnedObject.Id, transferId, sprite);
                    break;
                default:
                    Debug.LogWarning($"[CrewStationState] Received completed image transfer {transferId} with unknown type {type}.");
                    break;
            }
        }
        
        
        // ── login image transfer ────────────────────────────────────────────────
        [Command(requiresAuthority = false)]
        private void CmdRequestLoginImage(int targetObjectId, string stationName, NetworkConnectionToClient sender = null)
        {
            // Same flow as the header request, but reads the station's login image path and
            // registers the Login type.
            if (spawnedObject.Id != targetObjectId) return;

            // ignore command if the sender isn't a valid connection (shouldn't happen since authority=false, but just in case)
            if (sender == null) return;
            
            // validate station name
            var stationConfig = GetStationDetailsByName(stationName);
            if (stationConfig == null) return;

            var imagePath = stationConfig.loginImagePath;
            if (string.IsNullOrEmpty(imagePath))
            {
                Debug.LogWarning($"[CrewStationState] Received request for login image from connection {sender.connectionId} for station '{stationName}' but no login image path is set.");
            }

            var transferId = Guid.NewGuid();

            // Send a transfer-scoped handoff (instead of relying on shared syncvar/global queue).
            TargetRegisterTransferType(sender, transferId, CrewStationSpriteType.Login);

            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(imagePath, OnLoginImageLoaded);
            return;

            // Captures sender and transfer id so the loaded sprite is returned to the requesting
            // client under the id it already registered.
            void OnLoginImageLoaded(Sprite sprite) => OnLoginImageReceivedForTarget(sender, transferId, sprite);
        }

        /// <summary>
        /// Same reply handling as the header path: stream the sprite, or unregister the client's
        /// pending type when loading failed.
        /// </summary>
        [Server]
        private void OnLoginImageReceivedForTarget(NetworkConnectionToClient target, Guid transferId, Sprite sprite)
        {
            if (target == null) return;

            if (sprite == null)
            {
                TargetUnregisterTransferType(target, transferId);
                return;
            }

            spriteTransferer.SendSpriteToTarget(target, sprite, transferId).Forget();
        }

        /// <summary>
        /// Called from OnStartClient; unlike header and login requests, the client supplies the
        /// transfer id, so the reply reuses the key the client already stored.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestStationSelectionImage(int targetObjectId, string stationName, Guid transferId, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // ignore command if the sender isn't a valid connection (shouldn't happen since authority=false, but just in case)
            if (sender == null) return;
            
            // validate station name
            var stationConfig = GetStationDetailsByName(stationName);
            if (stationConfig == null) return;
            
            var imagePath = stationConfig.stationSelectionImagePath;
            if (string.IsNullOrEmpty(imagePath))
            {
                Debug.LogWarning($"[CrewStationState] Received request for station selection image from connection {sender.connectionId} for station '{stationName}' but no station selection image path is set.");
            }
            
            // Must use the client's id rather than a new one, otherwise
            // OnStationSelectionImageReceived could not find the station name.
            TargetRegisterTransferType(sender, transferId, CrewStationSpriteType.StationSelection);

            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(imagePath, OnStationSelectionImageLoaded);
            return;
            
            void OnStationSelectionImageLoaded(Sprite sprite) => OnStationSelectionImageReceivedForTarget(sender, transferId, sprite);
        }

        /// <summary>
        /// Same reply handling as the other image types, keyed by the client-chosen transfer id.
        /// </summary>
        [Server]
        private void OnStationSelectionImageReceivedForTarget(NetworkConnectionToClient target, Guid transferId, Sprite sprite)
        {
            if (target == null) return;

            if (sprite == null)
            {
                TargetUnregisterTransferType(target, transferId);
                return;
            }

            spriteTransferer.SendSpriteToTarget(target, sprite, transferId).Forget();
        }

        // ── module icon transfer ────────────────────────────────────────────────
        
        private void OnRequestModuleIconCommandSignal(int targetObjectId, (string path, Guid transferId) data, NetworkConnectionToClient sender)
        {
            CmdRequestModuleIcon(targetObjectId, data.path, data.transferId, sender);
        }
        
        /// <summary>
        /// Takes a path straight from the client rather than looking one up by station name, and
        /// registers the ModuleIcon type under the client-chosen id.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestModuleIcon(int targetObjectId, string relativePath, Guid transferId, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // ignore command if the sender isn't a valid connection (shouldn't happen since authority=false, but just in case)
            if (sender == null) return;
            
            if (string.IsNullOrEmpty(relativePath))
            {
                Debug.LogWarning($"[CrewStationState] Received request for module icon from connection {sender.connectionId} but no icon path is set.");
            }

            TargetRegisterTransferType(sender, transferId, CrewStationSpriteType.ModuleIcon);

            Signals.Get<RequestCrewStationSpriteSignal>().Dispatch(relativePath, OnModuleIconLoaded);
            return;

            void OnModuleIconLoaded(Sprite sprite) => OnModuleIconReceivedForTarget(sender, transferId, sprite);
        }

        /// <summary>
        /// Streams the icon, or unregisters the pending type on the client when nothing loaded.
        /// </summary>
        [Server]
        private void OnModuleIconReceivedForTarget(NetworkConnectionToClient target, Guid transferId, Sprite sprite)
        {
            if (target == null) return;

            if (sprite == null)
            {
                TargetUnregisterTransferType(target, transferId);
                return;
            }

            spriteTransferer.SendSpriteToTarget(target, sprite, transferId).Forget();
        }
        
        
        // ── networking ─────────────────────────────────────────────────────────────
        [Server]
        private void SetStationConnected(string stationName, bool value)
        {
            if (!value)
                SetStationLoggedIn(stationName, false);
            
            connectedDictionary.Set(stationName, value);
        }

        /// <summary>
        /// Parses a cue such as {"station":"Helm","value":true}; the sender's connection id, or -1
        /// without a sender, is then recorded for the station.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetStationConnected(int targetObjectId, string data, NetworkConnectionToClient sender = null)
        {
            if (spawnedObject.Id != targetObjectId) return;
                
            if (JsonHelper.TryDeserializeObject(data, out SetStationBoolValueCue cue))
            {
                if (!string.IsNullOrEmpty(cue.station))
                {
                    SetStationConnected(cue.station, cue.value);
                    // Runs after the connected flag is written, so for a disconnect cue it is
                    // rejected by the not-connected check and the old id stays; the id is recorded
                    // on a connect.
                    SetStationConnectionId(cue.station, sender?.connectionId ?? -1);
                }
                else
                {
                    Debug.LogError($"[CrewStationState] Set Station Connected cue missing station name: {data}");
                }
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Set Station Connected cue: {data}");
            }
        }

        /// <summary>
        /// Indexes crewStationDetails directly, relying on the name-list handler having created the
        /// entry first.
        /// </summary>
        private void OnConnectedChanged(string stationName, bool value)
        {
            crewStationDetails[stationName].connected = value;
            Signals.Get<CrewStationConnectedChangedSignal>().Dispatch(spawnedObject.Id, stationName, value);
        }

        /// <summary>
        /// The recorded id is what OnClientDisconnected matches against when a client drops.
        /// </summary>
        [Server]
        private void SetStationConnectionId(string stationName, int value)
        {
            // Do not allow setting a connection ID for a station that is not currently connected. This prevents potential issues with stale connection IDs being associated with stations that have disconnected.
            if (connectedDictionary.TryGet(stationName, out var isConnected) && !isConnected)
            {
                Debug.LogWarning($"[CrewStationState] Attempted to set station '{stationName}' connection ID to {value} while station is not connected. Ignoring.");
                return;
            }
            
            crewStationDetails[stationName].connectionId = value;
        }

        /// <summary>
        /// Logged-in state changes only for stations with station controls that are connected, or
        /// whose connected flag is missing. Each accepted change also raises an admin alert such as
        /// "Helm logged in".
        /// </summary>
        [Server]
        private void SetStationLoggedIn(string stationName, bool value)
        {
            if (crewStationDetails.TryGetValue(stationName, out var crewStation) && crewStation.noStationControls)
            {
                Debug.LogWarning($"[CrewStationState] Ignoring attempt to set '{stationName}' station logged in state to {value} because station has no station controls.");
                return;
            }
			
            // Prevent station from logging in if not connected; this should never happen but just in case
            if (connectedDictionary.TryGet(stationName, out var isConnected) && !isConnected)
            {
                Debug.LogWarning($"[CrewStationState] Ignoring attempt to set '{stationName}' station logged in state to {value} because station is not connected.");
                return;
            }
            
            loggedInDictionary.Set(stationName, value);
            Cue.CreateAndExecute("Alerts.RegisterEvent", new { type = "Admin", value = $"{stationName} logged {(value ? "in" : "out")}" }, spawnedObject.Id);
        }

        /// <summary>
        /// Same cue format as the connect command, but no connection id is recorded.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetStationLoggedIn(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
                
            if (JsonHelper.TryDeserializeObject(data, out SetStationBoolValueCue cue))
            {
                if (!string.IsNullOrEmpty(cue.station))
                {
                    SetStationLoggedIn(cue.station, cue.value);
                }
                else
                {
                    Debug.LogError($"[CrewStationState] Set Station Logged In cue missing station name: {data}");
                }
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Set Station Logged In cue: {data}");
            }
        }

        /// <summary>
        /// Keeps the local flag used by IsModuleLoggedIn in step with the synced value, then
        /// broadcasts it.
        /// </summary>
        private void OnLoggedInChanged(string stationName, bool value)
        {
            crewStationDetails[stationName].loggedIn = value;
            Signals.Get<CrewStationLoginChangedSignal>().Dispatch(spawnedObject.Id, stationName, value);
        }

        /// <summary>
        /// Cue example {"station":"Helm","value":50}; the health controller applies the value, and
        /// the local copy and signal follow from healthDictionary's change handler.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetStationHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
                
            if (JsonHelper.TryDeserializeObject(data, out SetOrModifyStationHealthCue cue))
            {
                if (!string.IsNullOrEmpty(cue.station))
                {
                    stationHealthController.SetStationHealth(cue.station, cue.value);
                }
                else
                {
                    Debug.LogError($"[CrewStationState] Set Station Health cue missing station name: {data}");
                }
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Set Station Health cue: {data}");
            }
        }

        /// <summary>
        /// An empty station name is not rejected here, unlike the set command; the cue goes
        /// straight to the controller.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdModifyStationHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out SetOrModifyStationHealthCue cue))
            {
                stationHealthController.ModifyStationHealth(cue.station, cue.value);
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Modify Crew Station Health cue: {data}");
            }
        }

        /// <summary>
        /// Only the cue's value is used; which station is changed is chosen by the controller.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdModifyRandomStationHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
                
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue))
            {
                stationHealthController.ModifyRandomStationHealth(cue.value);
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Modify Random Crew Station Health cue: {data}");
            }
        }

        /// <summary>
        /// Passes the same amount to the controller's all-stations change.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdModifyAllStationHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue))
            {
                stationHealthController.ModifyAllStationsHealth(cue.value);
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Modify All Crew Stations' Health cue: {data}");
            }
        }

        /// <summary>
        /// Mirrors the synced health value locally and broadcasts it with this object's id.
        /// </summary>
        private void OnHealthChanged(string stationName, float value)
        {
            crewStationDetails[stationName].health = value;
            Signals.Get<CrewStationHealthChangedSignal>().Dispatch(spawnedObject.Id, stationName, value);
        }

        /// <summary>
        /// Overlays are only applied to stations that are connected or have no connected entry.
        /// </summary>
        [Server]
        private void SetStationOverlay(string stationName, string value)
        {
            if (connectedDictionary.TryGet(stationName, out var isConnected) && !isConnected)
            {
                Debug.LogWarning($"[CrewStationState] Attempted to set station '{stationName}' overlay to {value} while station is not connected. Ignoring.");
                return;
            }
            
            overlayDictionary.Set(stationName, value);
        }

        /// <summary>
        /// Cue example {"station":"Helm","overlay":"..."}; passes through to SetStationOverlay.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetStationOverlay(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out SetStationOverlayCue cue))
            {
                if (!string.IsNullOrEmpty(cue.station))
                {
                    SetStationOverlay(cue.station, cue.overlay);
                }
                else
                {
                    Debug.LogError($"[CrewStationState] Set Station Overlay cue missing station name: {data}");
                }
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Set Station Overlay cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdSetAllStationOverlays(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringValueCue cue))
            {
                if (!string.IsNullOrEmpty(cue.value))
                {
                    foreach (var (stationName, _) in crewStationDetails)
                    {
                        SetStationOverlay(stationName, cue.value);
                    }
                }
                else
                {
                    Debug.LogError($"[CrewStationState] Set Station Overlay cue missing station name: {data}");
                }
            }
            else
            {
                Debug.LogError($"[CrewStationState] Failed to parse Set Station Overlay cue: {data}");
            }
        }

        /// <summary>
        /// Mirrors the synced overlay locally and broadcasts it.
        /// </summary>
        private void OnOverlayChanged(string stationName, string value)
        {
            crewStationDetails[stationName].overlay = value;
            Signals.Get<CrewStationOverlayChangedSignal>().Dispatch(spawnedObject.Id, stationName, value);
        }

        // ── custom types ─────────────────────────────────────────────────────────────
        [Serializable]
        public class SetStationBoolValueCue
        {
            /// <summary>
            /// JSON body of the connect and logged-in cues.
            /// </summary>
            public string station;
            public bool value;
        }

        [Serializable]
        public class SetOrModifyStationHealthCue
        {
            /// <summary>
            /// JSON body of the set and modify health cues; value is a target for set and an amount
            /// for modify.
            /// </summary>
            public string station;
            public float value;
        }

        [Serializable]
        public class SetStationOverlayCue
        {
            /// <summary>
            /// JSON body of the single-station overlay cue.
            /// </summary>
            public string station;
            public string overlay;
        }

        [Serializable]
        private class CrewStationStaticDetails
        {
            /// <summary>
            /// Per-station fields sent together as JSON in stationStaticDetailsJsonDictionary.
            /// </summary>
            public string headerImagePath;
            public string loginImagePath;
            public string stationSelectionImagePath;
            public bool noStationControls;
        }

        /// <summary>
        /// Stored per transfer id on the client to pick how a completed sprite is routed;
        /// byte-backed, so a value costs one byte in the TargetRpc.
        /// </summary>
        private enum CrewStationSpriteType : byte
        {
            Header,
            Login,
            StationSelection,
            ModuleIcon,
        }

        /// <summary>
        /// Answers (found, loggedIn); an unknown station id gives (false, false).
        /// </summary>
        private void OnCrewStationLoggedInStateRequested(string id, Action<bool, bool> callback)
        {
            if (loggedInDictionary.TryGet(id, out var isLoggedIn))
            {
                callback.Invoke(true, isLoggedIn);
                return;
            }

            Debug.Log($"[CrewStationState] Crew '{id}' not found.");
            callback.Invoke(false, false);
        }

        /// <summary>
        /// Counts stations whose synced logged-in flag is true.
        /// </summary>
        private void OnCrewStationLoggedInCountRequested(Action<int> callback)
        {
            var loggedInCrewCount = 0;
            foreach (var stationName in loggedInDictionary.Keys)
            {
                if (loggedInDictionary.TryGet(stationName, out var isLoggedIn) && isLoggedIn)
                {
                    loggedInCrewCount++;
                }
            }
            callback.Invoke(loggedInCrewCount);
        }

        /// <summary>
        /// Counts stations whose synced connected flag is true.
        /// </summary>
        private void OnCrewStationConnectedCountRequested(Action<int> callback)
        {
            var connectedCrewCount = 0;
            foreach (var stationName in connectedDictionary.Keys)
            {
                if (connectedDictionary.TryGet(stationName, out var isConnected) && isConnected)
                {
                    connectedCrewCount++;
                }
            }
            callback.Invoke(connectedCrewCount);
        }

        /// <summary>
        /// Answers with IsModuleLoggedIn, which is marked server-only and reads the local station
        /// details.
        /// </summary>
        private void OnCrewStationModuleAvailableRequested(string id, Action<bool> callback)
        {
            callback.Invoke(IsModuleLoggedIn(id));
        }
    }
}
