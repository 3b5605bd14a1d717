/*
 * Holds named integer counters in a synced dictionary, and every write goes through methods marked
 * server-only. Script commands arrive as signals carrying JSON and go to Mirror commands that any
 * client may call without authority. Those commands parse the cue and apply it. Each add, change
 * or removal of an entry is sent on as CounterChangedSignal or CounterRemovedSignal. Other code
 * reads a value through RequestCounterValueSignal's callback. Saving and loading copy the whole
 * dictionary into and out of CounterSaveData, and every subscription made in Awake is undone in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.TriggersAndTrackers
{
    /// <summary>
    /// The script counters ("Scripts.SetCounter/UpdateCounter/RemoveCounter/RemoveAllCounters").
    /// Counters belong to the session, not to a ship: their cues carry no target object.
    /// </summary>
    public class CounterState : NetworkBehaviour
    {
        /// <summary>
        /// The value arrives as a float although counters hold ints; CmdSetCounter truncates it.
        /// </summary>
        [Serializable]
        public class SetCounterCue
        {
            public string id;
            public float value;
        }
        
        /// <summary>
        /// The delta is added to the current value, so a negative delta counts down.
        /// </summary>
        [Serializable]
        public class UpdateCounterCue
        {
            public string id;
            public int delta;
        }
        
        /// <summary>
        /// Maps each counter id to its value; its item hooks are the only source of the changed and
        /// removed signals.
        /// </summary>
        [SerializeField] private SyncDictionaryInt countersDict;
        
        private void Awake()
        {
            // Adding and changing share one handler, so listeners see a new counter the same way
            // as an updated one.
            countersDict.OnItemAddedAction += CounterChangedHook;
            countersDict.OnItemChangedAction += CounterChangedHook;
            countersDict.OnItemRemovedAction += CounterRemovedHook;
            
            // These handlers are Mirror commands, so dispatching the signal on a client sends the
            // JSON to the server.
            Signals.Get<SetCounterCommandSignal>().AddListener(CmdSetCounter);
            Signals.Get<UpdateCounterCommandSignal>().AddListener(CmdUpdateCounter);
            Signals.Get<RemoveCounterCommandSignal>().AddListener(CmdRemoveCounter);
            Signals.Get<RemoveAllCountersCommandSignal>().AddListener(CmdRemoveAllCounters);
            
            Signals.Get<RequestCounterValueSignal>().AddListener(OnCounterValueRequested);
            
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            
            Signals.Get<RequestSaveCounterDataSignal>().AddListener(OnSaveCounterDataRequested);
            Signals.Get<RequestLoadCounterDataSignal>().AddListener(OnLoadCounterDataRequested);
        }
        
        private void OnDestroy()
        {
            countersDict.OnItemAddedAction -= CounterChangedHook;
            countersDict.OnItemChangedAction -= CounterChangedHook;
            countersDict.OnItemRemovedAction -= CounterRemovedHook;
            
            Signals.Get<SetCounterCommandSignal>().RemoveListener(CmdSetCounter);
            Signals.Get<UpdateCounterCommandSignal>().RemoveListener(CmdUpdateCounter);
            Signals.Get<RemoveCounterCommandSignal>().RemoveListener(CmdRemoveCounter);
            Signals.Get<RemoveAllCountersCommandSignal>().RemoveListener(CmdRemoveAllCounters);
            
            Signals.Get<RequestCounterValueSignal>().RemoveListener(OnCounterValueRequested);
            
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            
            Signals.Get<RequestSaveCounterDataSignal>().RemoveListener(OnSaveCounterDataRequested);
            Signals.Get<RequestLoadCounterDataSignal>().RemoveListener(OnLoadCounterDataRequested);
        }

        /// <summary>
        /// The object id is ignored, and every entry is refreshed for any caller.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            // Counters are not tied to an object: refresh them whichever object asks.
            countersDict.RefreshAllItems();
        }
        
        /// <summary>
        /// Under Mirror's Server attribute, this has effect only when called on the server.
        /// </summary>
        [Server]
        private void SetCounter(string id, int value)
        {
            countersDict.Set(id, value);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetCounter(string data)
        {
            // Bad JSON or a missing or empty id is logged, and no counter changes.
            if (JsonHelper.TryDeserializeObject(data, out SetCounterCue cue) == false || string.IsNullOrEmpty(cue.id))
            {
                Debug.LogError("[CounterState] Failed to parse Set Counter cue: " + data);
                return;
            }
            
            // The cast truncates toward zero: 2.9 becomes 2, and -2.9 becomes -2.
            SetCounter(cue.id, (int)cue.value);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdUpdateCounter(string data)
        {
            if (JsonHelper.TryDeserializeObject(data, out UpdateCounterCue cue) == false || string.IsNullOrEmpty(cue.id))
            {
                Debug.LogError("[CounterState] Failed to parse Update Counter cue: " + data);
                return;
            }
            
            // A counter that was never set counts from 0.
            countersDict.TryGet(cue.id, out int value);
            // For example, a counter at 5 with delta -2 becomes 3, and an unset counter with delta
            // 4 becomes 4.
            SetCounter(cue.id, value + cue.delta);
        }
        
        private void CounterChangedHook(string key, int value)
        {
            Signals.Get<CounterChangedSignal>().Dispatch(key, value);
        }
        
        [Server]
        private void RemoveCounter(string id)
        {
            countersDict.Remove(id);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdRemoveCounter(string data)
        {
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringIdCue cue))
            {
                RemoveCounter(cue.id);
            }
            else
            {
                Debug.LogError("[CounterState] Failed to parse Remove Counter cue: " + data);
            }
        }
        
        [Server]
        private void RemoveAllCounters()
        {
            // The keys are copied to a list first, so removing entries does not alter the
            // collection being enumerated; each removal fires the removed hook.
            foreach (string counter in countersDict.Keys.AsValueEnumerable().ToList())
            {
                countersDict.Remove(counter);
            }
        }
        
        /// <summary>
        /// The JSON payload is not read, because clearing needs no values.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoveAllCounters(string data)
        {
            RemoveAllCounters();
        }
        
        private void CounterRemovedHook(string key, int value)
        {
            Signals.Get<CounterRemovedSignal>().Dispatch(key);
        }
        
        /// <summary>
        /// The callback runs at once. A missing counter answers (false, -1), and since -1 can also
        /// be a real value, callers must check the bool.
        /// </summary>
        private void OnCounterValueRequested(string id, Action<bool, int> callback)
        {
            if (countersDict.TryGet(id, out int value))
            {
                callback(true, value);
            }
            else
            {
                Debug.Log($"[CounterState] Counter '{id}' not found.  Providing a -1 value.");
                callback(false, -1);
            }
        }
        
        /// <summary>
        /// Copies every current id and value from the local copy of the dictionary into a new
        /// CounterSaveData and hands it to the caller.
        /// </summary>
        private void OnSaveCounterDataRequested(Action<CounterSaveData> callback)
        {
            CounterSaveData data = new CounterSaveData();
            
            foreach (string id in countersDict.Keys)
            {
                countersDict.TryGet(id, out int value);
                data.counters[id] = value;
            }
            
            callback(data);
        }
        
        private void OnLoadCounterDataRequested(CounterSaveData data, LoadSnapshotOptions options)
        {
            // Only the server applies a load, because only it may write the dictionary.
            if (isServer == false) return;

            if (options.misc == false) return;
            
            // Existing counters are cleared first, so counters absent from the save end up
            // removed; each saved one is then set, which fires the changed hook.
            RemoveAllCounters();
            
            foreach (KeyValuePair<string, int> kvp in data.counters)
            {
                SetCounter(kvp.Key, kvp.Value);
            }
        }
    }
}
