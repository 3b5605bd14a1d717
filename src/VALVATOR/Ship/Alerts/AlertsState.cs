using System;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using UnityEngine;
using Template.Scripts.Utilities;

namespace VALVATOR.Ship.Alerts
{
    /// <summary>
    /// This class is responsible for managing the alert system of the vehicle (space ship).  The alert system is used to indicate
    /// various levels of the readiness of the vehicle, and to notify the bridge crew of any changes.  The server owns the alert
    /// system and sets the alert level.  Clients send requests to set the alert level.
    /// </summary>
    public partial class AlertsState : NetworkBehaviour
    {
        #region Nested Classes

        /// <summary>
        /// JSON payload for CmdRegisterEvent. An empty value rejects the cue; an empty type is
        /// replaced by "Info".
        /// </summary>
        [Serializable]
        public class RegisterEventCue
        {
            public string type;
            public string value;
        }

        #endregion

        #region Fields

        [SerializeField]
        private IdentifiableObject spawnedObject;
        /// <summary>
        /// Free-form level name with no fixed set of values. The server starts it at "Green", and
        /// any non-empty requested string is accepted.
        /// </summary>
        [SyncVar(hook = nameof(AlertLevelChangedHook))]
        [SerializeField]
        [ReadOnly]
        private string alertLevel;
        [SyncVar(hook = nameof(ShowEventHudOnViewscreenChangedHook))]
        [SerializeField]
        [ReadOnly]
        private bool showEventHudOnViewscreen;
        [SyncVar(hook = nameof(ShowEventHudOnFdSensorsChangedHook))]
        [SerializeField]
        [ReadOnly]
        private bool showEventHudOnFdSensors;
        [SyncVar(hook = nameof(ViewscreenEventHutFilterJsonChangedHook))]
        [SerializeField]
        [ReadOnly]
        private string viewscreenEventHudFilterJson;
        [SyncVar(hook = nameof(FdEventHutFilterJsonChangedHook))]
        [SerializeField]
        [ReadOnly]
        private string fdEventHudFilterJson;
        
        private ViewscreenConfig _viewscreenSettings;

        #endregion

        #region Unity Methods

        private void Awake()
        {
            // Every AlertsState instance subscribes to the same global signals. Each handler
            // therefore compares the target id with its own spawnedObject before acting.
            Signals.Get<SetAlertLevelCommandSignal>()
                .AddListener(CmdSetAlertLevel);
            Signals.Get<RegisterEventCommandSignal>()
                .AddListener(CmdRegisterEvent);
            Signals.Get<SetShowEventHudOnViewscreenCommandSignal>()
                .AddListener(CmdSetShowEventHudOnViewscreen);
            Signals.Get<SetShowEventHudOnFdSensorsCommandSignal>()
                .AddListener(CmdSetShowEventHudOnFdSensors);
            
            Signals.Get<RefreshHookSignal>()
                .AddListener(RefreshHooks);
            
            Signals.Get<RequestSaveAlertLevelSignal>()
                .AddListener(OnSaveAlertLevelRequested);
            Signals.Get<RequestLoadAlertLevelSignal>()
                .AddListener(OnLoadAlertLevelRequested);
        }

        /// <summary>
        /// Must remove exactly the listeners added in Awake, or destroyed instances would keep
        /// receiving signals.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<SetAlertLevelCommandSignal>()
                .RemoveListener(CmdSetAlertLevel);
            Signals.Get<RegisterEventCommandSignal>()
                .RemoveListener(CmdRegisterEvent);
            Signals.Get<SetShowEventHudOnViewscreenCommandSignal>()
                .RemoveListener(CmdSetShowEventHudOnViewscreen);
            Signals.Get<SetShowEventHudOnFdSensorsCommandSignal>()
                .RemoveListener(CmdSetShowEventHudOnFdSensors);
            
            Signals.Get<RefreshHookSignal>()
                .RemoveListener(RefreshHooks);
        
            Signals.Get<RequestSaveAlertLevelSignal>()
                .RemoveListener(OnSaveAlertLevelRequested);
            Signals.Get<RequestLoadAlertLevelSignal>()
                .RemoveListener(OnLoadAlertLevelRequested);
        }

#endregion

        #region Server Methods
        
        public override void OnStartServer()
        {
            base.OnStartServer();
            
            // Each server start begins at "Green", overriding the serialized value. A loaded level
            // replaces it only when OnLoadAlertLevelRequested runs on the server.
            NetworkalertLevel = "Green";
        }

        private void RefreshHooks(int targetObjectId)
        {
            // The refresh signal is broadcast to all ships; only the matching one replays its
            // hooks.
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            // Passing the current value as both old and new re-dispatches every change signal.
            // Listeners that subscribed after the values arrived receive them this way without a
            // real change.
            AlertLevelChangedHook(alertLevel, alertLevel);
            ShowEventHudOnViewscreenChangedHook(showEventHudOnViewscreen, showEventHudOnViewscreen);
            ShowEventHudOnFdSensorsChangedHook(showEventHudOnFdSensors, showEventHudOnFdSensors);
            ViewscreenEventHutFilterJsonChangedHook(viewscreenEventHudFilterJson, viewscreenEventHudFilterJson);
            FdEventHutFilterJsonChangedHook(fdEventHudFilterJson, fdEventHudFilterJson);
        }

        [Server]
        public void Initialize(ViewscreenConfig config)
        {
            // Validate runs before serialization, so the replicated filters come from the
            // validated config. If either serialization fails, that filter SyncVar keeps its
            // previous value and nothing is logged.
            _viewscreenSettings = config;
            _viewscreenSettings.Validate();

            if (JsonHelper.TrySerializeObject(_viewscreenSettings.eventTypesToShowOnViewscreenHud, out var viewscreenJson))
            {
                NetworkviewscreenEventHudFilterJson = viewscreenJson;
            }

            if (JsonHelper.TrySerializeObject(_viewscreenSettings.eventTypesToShowOnFlightDirectorHud, out var fdJson))
            {
                NetworkfdEventHudFilterJson = fdJson;
            }

            SetShowEventHudOnViewscreen(_viewscreenSettings.showEventHudOnViewscreen);
            SetShowEventHudOnFdSensors(_viewscreenSettings.showEventHudOnFlightDirector);
        }

        /// <summary>
        /// This method is called to set the alert level.  This method is running on the server.
        /// </summary>
        /// <param name="value"></param>
        [Server]
        private void SetAlertLevel(string value)
        {
            // The value is not checked here. CmdSetAlertLevel filters out empty strings, but the
            // load path passes whatever was saved.
            NetworkalertLevel = value;
        }

        #endregion

        #region Client Methods

        /// <summary>
        /// This method is called on the server when the client sends a request to set the alert level.
        /// </summary>
        /// <param name="targetObjectId">The id of the target object (the ship that the states belongs to).</param>
        /// <param name="data">The data that is sent (Which is a MultipurposeStringValueCue serialized to JSON)</param>
        [Command(requiresAuthority = false)]
        private void CmdSetAlertLevel(int targetObjectId, string data)
        {
            // Any client may send this command (requiresAuthority = false). The id check only
            // routes the request to the right ship.
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out var typedCue))
            {
                // A null or empty value is ignored without a log, and the level stays as it was.
                if (!string.IsNullOrEmpty(typedCue.value))
                {
                    SetAlertLevel(typedCue.value);
                }
            }
            else
            {
                Debug.LogError($"[AlertsState] Failed to parse Set Alert Level cue: {data}");
            }
        }

        /// <summary>
        /// This method is called when the alert level changes.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        /// <param name="newValue">The new value.</param>
        /// <remarks>
        /// This method is a client-side hook that is called automatically
        /// when the alert level changes.
        /// </remarks>
        private void AlertLevelChangedHook(string oldValue, string newValue)
        {
            // Carries the ship id so listeners can tell ships apart.
            Signals.Get<AlertLevelChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// This method is called on the server when the client sends a request to register an event.
        /// </summary>
        /// <param name="targetObjectId">The id of the target object (the ship that the states belongs to).</param>
        /// <param name="data">The data that is sent (Which is a RegisterEventCue serialized to JSON)</param>
        [Command(requiresAuthority = false)]
        private void CmdRegisterEvent(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            
            if (JsonHelper.TryDeserializeObject<RegisterEventCue>(data, out var typedCue))
            {
                // The value is required, while a missing type only triggers a warning and defaults
                // to "Info".
                if (string.IsNullOrEmpty(typedCue.value))
                {
                    Debug.LogError($"[AlertsState] Failed to parse Register Event cue: {data} - value is empty");
                    return;
                }
                 
                var type = typedCue.type;
                if (string.IsNullOrEmpty(typedCue.type))
                {
                    Debug.LogWarning($"[AlertsState] Register Event cue's type is empty.  'Info' will be used.  {data}");
                    type = "Info";
                }
                
                // Events are delivered as an RPC rather than stored in a SyncVar. A client that
                // connects later does not receive events registered before it joined.
                RpcOnEventRegistered(type, typedCue.value);
            }
            else
            {
                Debug.LogError($"[AlertsState] Failed to parse Register Event cue: {data}");
            }
        }

        #endregion

        #region Server Methods

        /// <summary>
        /// Notifies the clients that an event has been registered with the alert system.
        /// </summary>
        [ClientRpc]
        private void RpcOnEventRegistered(string type, string value)
        {
            Signals.Get<OnEventRegisteredSignal>()
                .Dispatch(spawnedObject.Id, type, value);
        }

        /// <summary>
        /// Sets whether to show the alert HUD on the viewscreen.  This method is running on the server.
        /// </summary>
        /// <param name="value">Value of the Boolean</param>
        [Server]
        private void SetShowEventHudOnViewscreen(bool value)
        {
            NetworkshowEventHudOnViewscreen = value;
        }

        #endregion
        
        #region Client Methods

        /// <summary>
        /// This method is called on the server when the client sends a request to set whether the alert HUD is shown on the viewscreen.
        /// </summary>
        /// <param name="targetObjectId">The id of the target object (the ship that the states belongs to).</param>
        /// <param name="data">The data that is sent (Which is a MultipurposeBoolValueCue serialized to JSON)</param>
        [Command(requiresAuthority = false)]
        private void CmdSetShowEventHudOnViewscreen(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var typedCue))
            {
                // A parsed cue always writes the flag, even when it equals the current value.
                SetShowEventHudOnViewscreen(typedCue.value);
            }
            else
            {
                Debug.LogError($"[AlertsState] Failed to parse Set Show Event HUD on Viewscreen cue: {data}");
            }
        }

        #endregion

        #region Server Methods

        /// <summary>
        /// Sets whether to show the alert HUD on the flight director sensors.  This method is running on the server.
        /// </summary>
        /// <param name="value">Value of the Boolean</param>
        [Server]
        private void SetShowEventHudOnFdSensors(bool value)
        {
            NetworkshowEventHudOnFdSensors = value;
        }
        
        #endregion
        
        #region Client Methods
        
        /// <summary>
        /// This method is called on the server when the client sends a request to set whether the alert HUD is shown on the flight director sensors.
        /// </summary>
        /// <param name="targetObjectId">The id of the target object (the ship that the states belongs to).</param>
        /// <param name="data">The data that is sent (Which is a MultipurposeBoolValueCue serialized to JSON)</param>
        [Command(requiresAuthority = false)]
        private void CmdSetShowEventHudOnFdSensors(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var typedCue))
            {
                SetShowEventHudOnFdSensors(typedCue.value);
            }
            else
            {
                Debug.LogError($"[AlertsState] Failed to parse Set Show Event HUD on Flight Director Sensors cue: {data}");
            }
        }

        /// <summary>
        /// This method is called when the alert HUD is shown on the viewscreen.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        /// <param name="newValue">The new value.</param>
        /// <remarks>
        /// This method is a client-side hook that is called automatically
        /// when the value changes.
        /// </remarks>
        private void ShowEventHudOnViewscreenChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<ShowEventHudOnViewscreenChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// This method is called when the alert HUD is shown on the flight director sensors.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        /// <param name="newValue">The new value.</param>
        /// <remarks>
        /// This method is a client-side hook that is called automatically
        /// when the value changes.
        /// </remarks>
        private void ShowEventHudOnFdSensorsChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<ShowEventHudOnFdSensorsChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// This method is called when the event HUD filter on the viewscreen has changed.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        /// <param name="newValue">The new value.</param>
        /// <remarks>
        /// This method is a client-side hook that is called automatically
        /// when the value changes.
        /// </remarks>
        private void ViewscreenEventHutFilterJsonChangedHook(string oldValue, string newValue)
        {
            Signals.Get<ViewscreenEventHudFilterJsonChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// This method is called when the event HUD filter on the flight director screen has changed.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        /// <param name="newValue">The new value.</param>
        /// <remarks>
        /// This method is a client-side hook that is called automatically
        /// when the value changes.
        /// </remarks>
        private void FdEventHutFilterJsonChangedHook(string oldValue, string newValue)
        {
            Signals.Get<FdEventHudFilterJsonChangedSignal>()
                .Dispatch(spawnedObject.Id, newValue);
        }


        /// <summary>
        /// Called when a save of the alert level is requested.  Passes the current alert level to the callback.
        /// </summary>
        private void OnSaveAlertLevelRequested(
            Action<string> callback)
        {
            // This does not filter by object id, so every AlertsState answers the same request.
            // The callback may therefore run once per instance, synchronously.
            callback(alertLevel);
        }

        /// <summary>
        /// Called on the server when the game is loading.  This method is responsible for loading the
        /// appropriate data.
        /// </summary>
        private void OnLoadAlertLevelRequested(
            string value,
            LoadSnapshotOptions options)
        {
            // Loading applies only on the server and only for the player ship. The object id is
            // not checked, so every AlertsState on the server takes the same value.
            if (!isServer)
            {
                return;
            }

            if (!options.playerShip)
            {
                return;
            }
            
            // The saved string is applied as is, including an empty one.
            SetAlertLevel(value);
        }

        #endregion

    }
}
