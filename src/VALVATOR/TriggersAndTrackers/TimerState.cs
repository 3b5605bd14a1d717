/*
 * Runs server-side countdown timers for one identified object and mirrors them to clients through
 * three synced dictionaries keyed by timer id: whole seconds remaining, running flag and cue card
 * id. Command signals are ignored unless their target id matches spawnedObject.Id. The server
 * keeps full Timer objects in timers and writes every change into the sync dictionaries, whose
 * item hooks re-dispatch TimerChanged, TimerCueCardIdChanged and TimerRemoved signals. A server
 * loop ticks running timers every 250 ms while game time runs; when a timer reaches zero, the loop
 * triggers its cue card script and removes the timer. Save requests copy the Timer entries out,
 * and load requests replace all timers through SetTimer.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.TriggersAndTrackers
{
    public class TimerState : NetworkBehaviour
    {
        [Serializable]
        public class SetTimerCue
        {
            public string id;
            public int minutes;
            public int seconds;
            public string cueCardId;
        }
        
        [Serializable]
        public class SetTimerRunningCue
        {
            public string id;
            public bool value;
        }
        
        [Space(10)]
        [SerializeField] private SerializedDictionary<string, Timer> timers = new ();
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private SyncDictionaryInt secondsRemainingDict;
        [SerializeField] private SyncDictionaryBool runningDict;
        [SerializeField] private SyncDictionaryString cueCardIdDict;
        
        private void Awake()
        {
            // Add and change share one hook, so both a newly created timer and each per-tick
            // update raise the same TimerChanged signal.
            secondsRemainingDict.OnItemAddedAction += SecondsRemainingChangedHook;
            secondsRemainingDict.OnItemChangedAction += SecondsRemainingChangedHook;
            secondsRemainingDict.OnItemRemovedAction += TimerRemovedHook;
            runningDict.OnItemAddedAction += TimerRunningChangedHook;
            runningDict.OnItemChangedAction += TimerRunningChangedHook;
            cueCardIdDict.OnItemAddedAction += CueCardIdChangedHook;
            cueCardIdDict.OnItemChangedAction += CueCardIdChangedHook;
            
            Signals.Get<SetTimerCommandSignal>().AddListener(CmdSetTimer);
            Signals.Get<SetTimerRunningCommandSignal>().AddListener(CmdSetTimerRunning);
            Signals.Get<RemoveTimerCommandSignal>().AddListener(CmdRemoveTimer);
            Signals.Get<RemoveAllTimersCommandSignal>().AddListener(CmdRemoveAllTimers);
            
            Signals.Get<RequestTimerSecondsRemainingSignal>().AddListener(OnTimerSecondsRemainingRequested);
            
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            
            Signals.Get<RequestSaveTimersDataSignal>().AddListener(OnSaveTimersDataRequested);
            Signals.Get<RequestLoadTimersDataSignal>().AddListener(OnLoadTimersDataRequested);
        }
        
        private void OnDestroy()
        {
            secondsRemainingDict.OnItemAddedAction -= SecondsRemainingChangedHook;
            secondsRemainingDict.OnItemChangedAction -= SecondsRemainingChangedHook;
            secondsRemainingDict.OnItemRemovedAction -= TimerRemovedHook;
            runningDict.OnItemAddedAction -= TimerRunningChangedHook;
            runningDict.OnItemChangedAction -= TimerRunningChangedHook;
            cueCardIdDict.OnItemAddedAction -= CueCardIdChangedHook;
            cueCardIdDict.OnItemChangedAction -= CueCardIdChangedHook;
            
            Signals.Get<SetTimerCommandSignal>().RemoveListener(CmdSetTimer);
            Signals.Get<SetTimerRunningCommandSignal>().RemoveListener(CmdSetTimerRunning);
            Signals.Get<RemoveTimerCommandSignal>().RemoveListener(CmdRemoveTimer);
            Signals.Get<RemoveAllTimersCommandSignal>().RemoveListener(CmdRemoveAllTimers);
            
            Signals.Get<RequestTimerSecondsRemainingSignal>().RemoveListener(OnTimerSecondsRemainingRequested);
            
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            
            Signals.Get<RequestSaveTimersDataSignal>().RemoveListener(OnSaveTimersDataRequested);
            Signals.Get<RequestLoadTimersDataSignal>().RemoveListener(OnLoadTimersDataRequested);
        }

        private void RefreshHooks(int targetObjectId)
        {
            // Re-fires the item hooks for every current entry, so listeners that subscribed after
            // the values arrived still receive the current state.
            if (spawnedObject.Id != targetObjectId) return;

            secondsRemainingDict.RefreshAllItems();
            runningDict.RefreshAllItems();
            cueCardIdDict.RefreshAllItems();
        }
        
        public override void OnStartServer()
        {
            base.OnStartServer();
            
            // If the server/host signals crew windows to refresh their hooks BEFORE they wake up, they MAY not pick up any values
            // because the syncdictionaries may not initialize until StartServer is called.
            // It is unclear the correct order of operations.
            // However, I think this is a reasonable fix.
            timers.Clear();
            secondsRemainingDict.Clear();
            runningDict.Clear();
            cueCardIdDict.Clear();
            
            SlowUpdateAsync().Forget();
        }

        /// <summary>
        /// Each tick subtracts 250 / 1000 = 0.25 seconds from every running timer.
        /// </summary>
        private const int SlowUpdateInterval = 250; // ms
        private const int SlowUpdateFrameStagger = 7;
        
        private async UniTaskVoid SlowUpdateAsync()
        {
            var token = this.GetCancellationTokenOnDestroy();
            
            // Stagger the first run to avoid overloading the server on startup.
            await UniTask.DelayFrame(SlowUpdateFrameStagger, PlayerLoopTiming.Update, token);
            
            while (!token.IsCancellationRequested)
            {
                // While game time is stopped, no timer counts down, even one whose running flag is
                // true.
                if (TimeState.TimeRunning)
                {
                    // The values are snapshotted because RemoveTimer mutates timers inside this
                    // loop.
                    foreach (Timer timer in timers.Values.AsValueEnumerable().ToList())
                    {
                        if (timer.running)
                        {
                            timer.secondsRemaining -= SlowUpdateInterval / 1000f;
                            
                            if (timer.secondsRemaining <= 0)
                            {
                                // The anonymous object supplies the id field that the cue card
                                // script expects as its data.
                                var setCueCardCue = new { id = timer.cueCardId };

                                Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", setCueCardCue, spawnedObject.Id);
                                RemoveTimer(timer.id);
                            }
                            else
                            {
                                // Ceiling keeps the shown value above zero until removal, e.g.
                                // 0.25 s left shows 1, and 64.75 s still shows 65.
                                secondsRemainingDict.Set(timer.id, Mathf.CeilToInt(timer.secondsRemaining));
                            }
                        }
                    }
                }

                await UniTask.Delay(SlowUpdateInterval, cancellationToken: token, delayTiming: PlayerLoopTiming.Update);
            }
        }
        
        [Server]
        private void SetTimer(Timer timer)
        {
            // An existing id is overwritten, which restarts that timer with the new values.
            timers[timer.id] = timer;
            // Rounding only matters for loaded fractional values, e.g. 12.6 is shown as 13.
            secondsRemainingDict.Set(timer.id, Mathf.RoundToInt(timer.secondsRemaining));
            runningDict.Set(timer.id, timer.running);
            cueCardIdDict.Set(timer.id, timer.cueCardId);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetTimer(int targetObjectId, string data)
        {
            // Only respond if this unit's spawnedUnit matches the id of this unit speaker.
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out SetTimerCue visualCue) == false)
            {
                Debug.LogError("[TimerState] Failed to parse Set Timer cue: " + data);
                return;
            }
            
            // The fields are combined, so 1 min 30 s gives 90, and 2 min with -30 s also gives 90;
            // only a total of zero or less is rejected.
            int secondsRemaining = visualCue.minutes * 60 + visualCue.seconds;

            if (secondsRemaining <= 0)
            {
                Debug.LogError($"[TimerState] Cannot create a timer with a negative time: " + data);
                return;
            }

            // New timers always start running.
            var timer = new Timer
            {
                id = visualCue.id, secondsRemaining = secondsRemaining, running = true,
                cueCardId = visualCue.cueCardId
            };

            SetTimer(timer);
        }
        
        private void SecondsRemainingChangedHook(string key, int value)
        {
            // SetTimer writes seconds before the running flag, so for a new id this hook finds no
            // flag yet, and the running hook sends the first TimerChanged instead.
            if (runningDict.TryGet(key, out bool isRunning))
            {
                // Timer has both an initial and updated value.
                Signals.Get<TimerChangedSignal>().Dispatch(spawnedObject.Id, new ValueTuple<string, int, bool>(key, value, isRunning));
            }
        }
        
        private void CueCardIdChangedHook(string key, string value)
        {
            Signals.Get<TimerCueCardIdChangedSignal>().Dispatch(spawnedObject.Id, key, value);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetTimerRunning(int targetObjectId, string data)
        {
            // Only respond if this unit's spawnedUnit matches the id of this unit speaker.
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out SetTimerRunningCue visualCue) == false)
            {
                Debug.LogError("[TimerState] Failed to parse Set Timer Running cue: " + data);
                return;
            }
            
            // We don't want to change the value if the timer doesn't exist.
            timers.TryGetValue(visualCue.id, out Timer t);
            
            if (t is null)
            {
                return;
            }
            
            // Updating the shared Timer object is what makes the tick loop pause or resume it; the
            // sync dictionary write only informs clients.
            timers[visualCue.id].running = visualCue.value;
            
            runningDict.Set(visualCue.id, visualCue.value);
        }
        
        private void TimerRunningChangedHook(string key, bool value)
        {
            if (secondsRemainingDict.TryGet(key, out int secondsRemaining))
            {
                Signals.Get<TimerChangedSignal>().Dispatch(spawnedObject.Id, new ValueTuple<string, int, bool>(key, secondsRemaining, value));
            }
        }
        
        [Server]
        private void RemoveTimer(string id)
        {
            // Only secondsRemainingDict has a removal hook, so each removal raises exactly one
            // TimerRemoved signal.
            timers.Remove(id);
            secondsRemainingDict.Remove(id);
            runningDict.Remove(id);
            cueCardIdDict.Remove(id);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdRemoveTimer(int targetObjectId, string data)
        {
            // Only respond if this unit's spawnedUnit matches the id of this unit speaker.
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringIdCue visualCue))
            {
                RemoveTimer(visualCue.id);
            }
            else
            {
                Debug.LogError("[TimerState] Failed to parse Remove Timer cue: " + data);
            }
        }
        
        [Server]
        private void RemoveAllTimers()
        {
            // The keys are snapshotted because the loop removes from timers while iterating.
            foreach (string timer in timers.Keys.AsValueEnumerable().ToList())
            {
                timers.Remove(timer);
                secondsRemainingDict.Remove(timer);
                runningDict.Remove(timer);
                cueCardIdDict.Remove(timer);
            }
        }
        
        [Command(requiresAuthority = false)]
        private void CmdRemoveAllTimers(int targetObjectId, string data)
        {
            // Only respond if this unit's spawnedUnit matches the id of this unit speaker.
            if (spawnedObject.Id != targetObjectId) return;

            RemoveAllTimers();
        }
        
        private void TimerRemovedHook(string key, int value)
        {
            Signals.Get<TimerRemovedSignal>().Dispatch(spawnedObject.Id, key);
        }
        
        /// <summary>
        /// Reads from the synced dictionary, so it answers in whole seconds and works wherever that
        /// dictionary is populated; a missing id yields (false, -1).
        /// </summary>
        private void OnTimerSecondsRemainingRequested(string id, Action<bool, int> callback)
        {
            if (secondsRemainingDict.TryGet(id, out int secondsRemaining))
            {
                callback(true, secondsRemaining);
            }
            else
            {
                Debug.Log($"[TimerState] Timer '{id}' not found.  Providing a -1 value.");
                callback(false, -1);
            }
        }
        
        private void OnSaveTimersDataRequested(Action<TimersSaveData> callback)
        {
            TimersSaveData data = new TimersSaveData();
            
            foreach (KeyValuePair<string, Timer> kvp in timers)
            {
                // The copy keeps the save data from sharing Timer objects that the tick loop
                // continues to change.
                Timer copy = new Timer
                {
                    id = kvp.Value.id,
                    secondsRemaining = kvp.Value.secondsRemaining,
                    running = kvp.Value.running,
                    cueCardId = kvp.Value.cueCardId
                };
                data.timers[kvp.Key] = copy;
            }
            
            callback(data);
        }
        
        private void OnLoadTimersDataRequested(TimersSaveData data, LoadSnapshotOptions options)
        {
            // Only the server restores timers, and only when the snapshot options include misc
            // data.
            if (isServer == false) return;

            if (options.misc == false) return;
            
            // Existing timers are cleared first, so any timer absent from the save is dropped
            // rather than merged.
            RemoveAllTimers();
            
            foreach (KeyValuePair<string, Timer> kvp in data.timers)
            {
                // A fresh copy is made so later ticks do not alter the loaded save data.
                Timer timer = new Timer
                {
                    id = kvp.Value.id,
                    secondsRemaining = kvp.Value.secondsRemaining,
                    running = kvp.Value.running,
                    cueCardId = kvp.Value.cueCardId
                };
                
                SetTimer(timer);
            }
        }
    }
}
