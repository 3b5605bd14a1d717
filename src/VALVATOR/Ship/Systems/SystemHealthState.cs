/*
 * Routes global command signals for one spawned object into its SystemHealthController, and
 * mirrors that controller's reinforced and exposed system sets as comma-joined synced strings.
 * Each command handler first ignores calls whose target id differs from spawnedObject.Id. It then
 * parses a JSON cue and forwards it to the controller, logging an error when parsing fails.
 * Reinforced and exposed changes rebuild both synced strings on the server, and their hooks
 * re-dispatch the full strings as signals carrying the object id. Save requests are passed
 * straight to the controller, and load requests are passed on only on the server.
 */
using System;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Scripting;
using deVoid.Utils;
using EditorAttributes;
using Mirror;
using UnityEngine;
using Template.Scripts.Utilities;

namespace VALVATOR.Ship.Systems
{
    public partial class SystemHealthState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id is compared with the target id of every incoming signal, so only the instance
        /// whose id matches acts on a cue.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        /// <summary>
        /// Receives every parsed cue and supplies the ReinforcedSystems and ExposedSystems
        /// collections that are joined into the synced strings.
        /// </summary>
        [SerializeField] private SystemHealthController systemHealthController;
        
        /// <summary>
        /// Comma-joined exposed system ids, assigned only in UpdateReinforcedAndExposedLists; when
        /// Mirror applies a new value, the hook runs and re-dispatches it.
        /// </summary>
        [Space(10), SyncVar(hook = nameof(ExposedSystemListChangedHook))]
        [SerializeField] private string exposedSystemList;
        [Space(10), SyncVar(hook = nameof(ReinforcedSystemListChangedHook))]
        [SerializeField] private string reinforcedSystemList;

        /// <summary>
        /// Listeners are added in Awake rather than OnEnable, so a disabled instance still receives
        /// signals; every instance hears every signal and filters by id itself.
        /// </summary>
        private void Awake()
        {
            Signals.Get<SetSystemHealthCommandSignal>().AddListener(CmdSetSystemHealth);
            Signals.Get<ModifySystemHealthCommandSignal>().AddListener(CmdModifySystemHealth);
            Signals.Get<ModifyRandomSystemHealthCommandSignal>().AddListener(CmdModifyRandomSystemHealth);
            Signals.Get<ModifyAllSystemsHealthCommandSignal>().AddListener(CmdModifyAllSystemsHealth);
            Signals.Get<SetSystemReinforcedCommandSignal>().AddListener(CmdSetSystemReinforced);
            Signals.Get<SetSystemExposedCommandSignal>().AddListener(CmdSetSystemExposed);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveRepairsDataSignal>().AddListener(OnSaveRepairsDataRequested);
            Signals.Get<RequestLoadRepairsDataSignal>().AddListener(OnLoadRepairsDataRequested);
        }

        /// <summary>
        /// Removes exactly the listeners added in Awake; a missing removal would leave the static
        /// signal calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<SetSystemHealthCommandSignal>().RemoveListener(CmdSetSystemHealth);
            Signals.Get<ModifySystemHealthCommandSignal>().RemoveListener(CmdModifySystemHealth);
            Signals.Get<ModifyRandomSystemHealthCommandSignal>().RemoveListener(CmdModifyRandomSystemHealth);
            Signals.Get<ModifyAllSystemsHealthCommandSignal>().RemoveListener(CmdModifyAllSystemsHealth);
            Signals.Get<SetSystemReinforcedCommandSignal>().RemoveListener(CmdSetSystemReinforced);
            Signals.Get<SetSystemExposedCommandSignal>().RemoveListener(CmdSetSystemExposed);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveRepairsDataSignal>().RemoveListener(OnSaveRepairsDataRequested);
            Signals.Get<RequestLoadRepairsDataSignal>().RemoveListener(OnLoadRepairsDataRequested);
        }
        
        /// <summary>
        /// Calls both hooks with the current value as both old and new, re-dispatching the lists
        /// even though nothing changed; this works because the hooks ignore oldValue.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            ExposedSystemListChangedHook(exposedSystemList, exposedSystemList);
            ReinforcedSystemListChangedHook(reinforcedSystemList, reinforcedSystemList);
        }
        
        /// <summary>
        /// JSON payload shared by the set and modify health commands; system and value are handed
        /// to the controller unchanged.
        /// </summary>
        [Serializable]
        public class SetOrModifySystemHealthCue
        {
            public string system;
            public float value;
        }

        /// <summary>
        /// requiresAuthority = false lets a client that does not own this object invoke the
        /// command; the body runs on the server.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetSystemHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // A false result from TryDeserializeObject means nothing reaches the controller and
            // only the raw data is logged.
            if (JsonHelper.TryDeserializeObject<SetOrModifySystemHealthCue>(data, out var cue))
            {
                systemHealthController.SetSystemHealth(cue.system, cue.value);
            }
            else
            {
                Debug.LogError($"[SystemHealthState] Failed to parse Set System Health cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdModifySystemHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<SetOrModifySystemHealthCue>(data, out var cue))
            {
                systemHealthController.ModifySystemHealth(cue.system, cue.value);
            }
            else
            {
                Debug.LogError($"[SystemHealthState] Failed to parse Modify System Health cue: {data}");
            }
        }
        
        [Command(requiresAuthority = false)]
        private void CmdModifyRandomSystemHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            // This cue carries only a value; choosing the affected system is left to the
            // controller.
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                systemHealthController.ModifyRandomSystemHealth(cue.value);
            }
            else
            {
                Debug.LogError($"[SystemHealthState] Failed to parse Modify Random System Health cue: {data}");
            }
        }
        
        [Command(requiresAuthority = false)]
        private void CmdModifyAllSystemsHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            // Uses the same single-value cue as the random variant; the controller applies it
            // across its systems.
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                systemHealthController.ModifyAllSystemsHealth(cue.value);
            }
            else
            {
                Debug.LogError($"[SystemHealthState] Failed to parse Modify All Systems' Health cue: {data}");
            }
        }

        /// <summary>
        /// Mirror lets this run only on the server, where assigning the SyncVars is what propagates
        /// the lists. Both strings are rebuilt each time, e.g. reinforced systems engine and shield
        /// become "engine,shield".
        /// </summary>
        [Server]
        private void UpdateReinforcedAndExposedLists()
        {
            reinforcedSystemList = string.Join(',', systemHealthController.ReinforcedSystems);
            exposedSystemList = string.Join(',', systemHealthController.ExposedSystems);
        }

        /// <summary>
        /// JSON payload for the reinforced and exposed commands: a system id and the flag to set on
        /// it.
        /// </summary>
        [Serializable]
        public class SetSystemReinforcedOrExposedCue
        {
            public string system;
            public bool value;
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetSystemReinforced(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<SetSystemReinforcedOrExposedCue>(data, out var cue))
            {
                // A missing id is rejected before the controller is touched, so neither the state
                // nor the synced lists change.
                if (string.IsNullOrEmpty(cue.system))
                {
                    Debug.LogError($"[SystemHealthState] Set System Reinforced cue is missing system ID: {data}");
                    return;
                }
                
                systemHealthController.SetSystemReinforced(cue.system, cue.value);
                // Must follow the controller call so the joined strings reflect the state just
                // set.
                UpdateReinforcedAndExposedLists();
            }
            else
            {
                Debug.LogError($"[SystemHealthState] Failed to parse Set System Reinforced cue: {data}");
            }
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetSystemExposed(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<SetSystemReinforcedOrExposedCue>(data, out var cue))
            {
                if (string.IsNullOrEmpty(cue.system))
                {
                    Debug.LogError($"[SystemHealthState] Set System Exposed cue is missing system ID: {data}");
                    return;
                }
                
                systemHealthController.SetSystemExposed(cue.system, cue.value);
                UpdateReinforcedAndExposedLists();
            }
            else
            {
                Debug.LogError($"[SystemHealthState] Failed to parse Set System Exposed cue: {data}");
            }
        }
        
        /// <summary>
        /// oldValue is unused; the whole new string is dispatched with the object id, so listeners
        /// must split it on commas themselves.
        /// </summary>
        private void ReinforcedSystemListChangedHook(string oldValue, string newValue)
        {
            Signals.Get<ReinforcedSystemListChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        private void ExposedSystemListChangedHook(string oldValue, string newValue)
        {
            Signals.Get<ExposedSystemListChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// Runs on every peer that hears the signal; the controller answers through the callback.
        /// </summary>
        private void OnSaveRepairsDataRequested(Action<RepairsSaveData> callback)
        {
            systemHealthController.OnSaveRepairsDataRequested(callback);
        }

        private void OnLoadRepairsDataRequested(RepairsSaveData data, LoadSnapshotOptions options)
        {
            // Only the server applies loaded repair data; on clients the request is dropped here.
            if (!isServer) return;
            systemHealthController.OnLoadRepairsDataRequested(data, options);
        }
    }
}
