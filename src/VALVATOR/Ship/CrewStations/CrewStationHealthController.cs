/*
 * Holds per-station crew health in a synced float dictionary and changes it only for stations that
 * the connected and logged-in dictionaries both mark true, unless a caller passes bypassChecks.
 * Set clamps the value into 0..MaxCrewHealth. Modify reads the current value and routes the sum
 * through Set. The random-station and all-stations variants walk a snapshot of the keys and reuse
 * Modify. Initialize starts a background loop that ends when this object is destroyed.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using VALVATOR.Networking;
using UnityEngine;

namespace VALVATOR.Ship.CrewStations
{
    public class CrewStationHealthController : MonoBehaviour
    {
        [SerializeField] private SyncDictionaryFloat healthDictionary;
        [SerializeField] private SyncDictionaryBool connectedDictionary;
        [SerializeField] private SyncDictionaryBool loggedInDictionary;
        
        private const int UpdateCrewHealthInterval = 1;
        private const int SlowUpdateInterval = 1000;
        private const int SlowUpdateFrameStagger = 17;

        public const float MaxCrewHealth = 100f;
        
        internal void Initialize()
        {
            SlowUpdateAsync().Forget();
        }
        
        /// <summary>
        /// Waits 17 frames before its first cycle, then repeats on a 1000 ms delay. Destroying the
        /// component cancels the token, which ends the pending await.
        /// </summary>
        private async UniTaskVoid SlowUpdateAsync()
        {
            var token = this.GetCancellationTokenOnDestroy();
            
            await UniTask.DelayFrame(SlowUpdateFrameStagger, PlayerLoopTiming.Update, token);
            
            while (!token.IsCancellationRequested)
            {
                await UniTask.Delay(SlowUpdateInterval, false, PlayerLoopTiming.Update, token);
            }
        }
        
        internal void SetStationHealth(string key, float value, bool bypassChecks = false)
        {
            if (!bypassChecks && !EligibleForHealthChange(key)) return;
            
            // Clamping stores -5 as 0 and 130 as MaxCrewHealth (100).
            var newHealthValue = Mathf.Clamp(value, 0, MaxCrewHealth);
            healthDictionary.Set(key, newHealthValue);
        }
        
        internal void ModifyStationHealth(string key, float delta, bool bypassChecks = false)
        {
            if (!bypassChecks && !EligibleForHealthChange(key)) return;
            
            // A station with no health entry is left unchanged rather than created.
            if (!healthDictionary.TryGet(key, out var currentHealth)) return;
            
            var newHealthValue = currentHealth + delta;
            // Eligibility was already checked above, so Set is told to skip it. The sum is clamped
            // there, so 95 + 10 stores 100.
            SetStationHealth(key, newHealthValue, true);
        }
        
        internal void ModifyRandomStationHealth(float delta)
        {
            var keys = new List<string>(healthDictionary.Keys);
            if (keys.Count == 0) return;

            var eligibleKeys = new List<string>();

            foreach (var key in keys)
            {
                // A station is a candidate only if the delta can actually move it: a heal skips
                // stations already at 100, and damage skips stations at 0. A delta of exactly 0
                // leaves the list empty, so nothing happens.
                if (!EligibleForHealthChange(key)) continue;
                
                if (delta > 0)
                {
                    if (healthDictionary.TryGet(key, out var healthValue) && healthValue < MaxCrewHealth)
                    {
                        eligibleKeys.Add(key);
                    }
                }
                else if (delta < 0)
                {
                    if (healthDictionary.TryGet(key, out var healthValue) && healthValue > 0)
                    {
                        eligibleKeys.Add(key);
                    }
                }
            }

            if (eligibleKeys.Count == 0) return;

            // Random.Range with int bounds excludes the upper bound, so every index in the list
            // can be picked.
            var randomKey = eligibleKeys[Random.Range(0, eligibleKeys.Count)];
            ModifyStationHealth(randomKey, delta, true);
        }
        
        internal void ModifyAllStationsHealth(float delta)
        {
            // Walks a copy of the keys so the writes made through ModifyStationHealth do not alter
            // the collection being enumerated. Each station still gets its own eligibility check.
            var keys = new List<string>(healthDictionary.Keys);
            
            foreach (var key in keys)
            {
                ModifyStationHealth(key, delta);
            }
        }
        
        private bool EligibleForHealthChange(string key)
        {
            // The TryGet return values are ignored. A station passes only when both out values
            // come back true.
            connectedDictionary.TryGet(key, out var connected);
            loggedInDictionary.TryGet(key, out var loggedIn);
            
            return connected && loggedIn;
        }
    }
}
