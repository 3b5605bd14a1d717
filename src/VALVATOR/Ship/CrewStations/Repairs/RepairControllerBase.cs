/*
 * Runs ship repairs on a tick of about one second and tracks each repair crew through the states
 * Idle, InTransit and Repairing, mirroring every change into repairCrewState. Initialize must be
 * called first: it stores the config and starts the tick loop. While the crew station is logged
 * in, only crews that have been assigned and have reached Repairing do work. Otherwise the ship
 * repairs itself automatically. Two per-crew timers keyed by crew id drive the transitions: a
 * 20-second arrival fail-safe and a random help-request delay. A raised help request pauses that
 * crew until FulfillRepairCrewHelpRequest clears it.
 */
namespace VALVATOR.Ship.CrewStations.Repairs
{
    using System.Collections.Generic;
    using Cysharp.Threading.Tasks;
    using EditorAttributes;
    using VALVATOR.Config;
    using VALVATOR.CoreTypes;
    using VALVATOR.CoreTypes.Messaging;
    using VALVATOR.Networking;
    using VALVATOR.Setup;
    using VALVATOR.Ship.Systems;
    using deVoid.Utils;
    using UnityEngine;

    public class RepairControllerBase : MonoBehaviour
    {
        [SerializeField] private SystemHealthController systemHealthController = default;
        [SerializeField] protected RepairCrewState repairCrewState;
        [SerializeField] protected CrewStationState crewStationState;

        [Space(10)]
        [SerializeField] 
        private RepairCrew[] repairCrews = new RepairCrew[3];
        public RepairCrew[] RepairCrews => repairCrews;

        [Space(10f)]
        [ReadOnly]
        [SerializeField]
        protected RepairsConfig settings;

        /// <summary>
        /// Tick period in milliseconds; because it is about one second, each tick applies
        /// repairAmountPerSecond exactly once.
        /// </summary>
        private const int SlowUpdateInterval = 1000;
        /// <summary>
        /// Number of frames waited after Initialize before the first tick.
        /// </summary>
        private const int SlowUpdateFrameStagger = 31;
		/// <summary>
		/// A crew still InTransit this many seconds after its assignment is treated as having
		/// arrived.
		/// </summary>
		private const float CrewArrivalFailSafeSeconds = 20f;

        /// <summary>
        /// Holds at most one pending timer per crew id; starting a new timer overwrites the entry,
        /// and an entry is removed only by a cancel method or by the timer that owns it.
        /// </summary>
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> _arrivalFailSafeTokens = new();
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> _helpRequestTokens = new();

        /// <summary>
        /// Starts false, so only a logged-in state followed later by a logged-out state idles the
        /// crews.
        /// </summary>
        private bool _prevCrewStationIsLoggedIn = false;

        private void Awake()
        {
            // Added in Awake and removed in OnDestroy, so the global signal keeps no listener for
            // a destroyed controller.
            Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnCrewStationLoginChanged);
        }

        protected virtual void OnDestroy()
        {
            Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnCrewStationLoginChanged);
            CancelAllArrivalFailSafes();
            CancelAllHelpRequestTimers();
        }

        private void OnCrewStationLoginChanged(int targetObjectId, string stationName, bool value)
        {
            // Crew assignments change only on the server; clients ignore this signal.
            if (!ValvatorNetworkManager.IsServer)
                return;

            // Filter - Target object is not assigned ship
            if (targetObjectId != systemHealthController.SpawnedObject.Id)
                return;
            
            // The signal's stationName and value are not read here; the current state is queried
            // again through CrewStationIsLoggedIn, which subclasses override.
            bool currentCrewStationIsLoggedIn = CrewStationIsLoggedIn();
            
            // Detect "was logged in, now logged out"
            if (_prevCrewStationIsLoggedIn && !currentCrewStationIsLoggedIn)
            {
                // All crews become idle
                foreach (RepairCrew repairCrew in repairCrews)
                    SetCrewIdle(repairCrew);
            }
            
            _prevCrewStationIsLoggedIn = currentCrewStationIsLoggedIn;
        }

        /// <summary>
        /// Each call stores and validates the config and then starts another tick loop.
        /// </summary>
        internal virtual void Initialize(RepairsConfig repairsConfig)
        {
            settings = repairsConfig;
            settings.Validate();
            SlowUpdateAsync().Forget();
        }

        private async UniTaskVoid SlowUpdateAsync()
        {
            // The loop, including any pending delay, ends when this component is destroyed.
            System.Threading.CancellationToken token = this.GetCancellationTokenOnDestroy();
            await UniTask.DelayFrame(SlowUpdateFrameStagger, PlayerLoopTiming.Update, token);
            while (!token.IsCancellationRequested)
            {
                RepairLoop();
                await UniTask.Delay(SlowUpdateInterval, cancellationToken: token);
            }
        }

        private void RepairLoop()
        {
            // Skip repairs while time is not running
            if (!TimeState.TimeRunning) return;

            // Logged in, only crews that players have assigned repair. Logged out, the
            // lowest-health system and then a random damaged system each get one repair amount, so
            // up to two repairs happen per tick.
            if (CrewStationIsLoggedIn())
            {
                // Crews repair their target systems on a one-second tick.
                foreach (RepairCrew repairCrew in repairCrews)
                {
                    // Filter - Negate cases where we should skip repair
                    if (!CanRepairAssignedSystem(repairCrew))
                        continue;

                    // Example: with repairAmountPerSecond at 2.5, each Repairing crew adds 2.5 per
                    // tick, and two crews assigned to the same system add 5.
                    systemHealthController.ModifySystemHealth(repairCrew.TargetSystem, settings.repairAmountPerSecond * 1.0f);
                }
            }
            else
            {
                // If crew station is not logged in - Prioritize ship system repairs
                string lowestHealthSystemName = systemHealthController.GetLowestHealthSystem();

                // A null name skips this repair.
                if (lowestHealthSystemName is not null)
                    systemHealthController.ModifySystemHealth(lowestHealthSystemName, settings.repairAmountPerSecond * 1.0f);

                
                // Then random non-essential system repairs
                string randomDamagedSystem = systemHealthController.GetRandomDamagedSystem();

                if (randomDamagedSystem is not null)
                    systemHealthController.ModifySystemHealth(randomDamagedSystem, settings.repairAmountPerSecond * 1.0f);
            }
            
            // Check repaired systems and reset assignment
            SetIdleForFullyRepairedCrews();
        }

        /// <summary>
        /// The base class reports never logged in, so without an override only the automatic
        /// repairs run.
        /// </summary>
        protected virtual bool CrewStationIsLoggedIn() => false;

        /// <summary>
        /// Ignores unknown crew ids. A null or empty systemId unassigns the crew. Otherwise the
        /// crew goes InTransit and a fail-safe starts; either NotifyRepairCrewArrived or that
        /// fail-safe later moves it to Repairing.
        /// </summary>
        internal void AssignRepairCrew(string systemId, string crewId)
        {
            if (!TryGetRepairCrew(crewId, out RepairCrew repairCrew))
                return;

            // Reassigning a crew while it is in transit restarts the 20-second window instead of
            // letting the old timer run out.
            CancelArrivalFailSafe(crewId);

            if (string.IsNullOrEmpty(systemId))
            {
                SetCrewIdle(repairCrew);
                return;
            }

            repairCrew.SetTargetSystem(systemId);
            repairCrewState.SetRepairCrewAssignment(crewId, systemId);
            // SetCrewStatus also refreshes the help-request timer; for InTransit that refresh only
            // cancels it.
            SetCrewStatus(repairCrew, RepairCrewStatus.InTransit);
            BeginArrivalFailSafeAsync(repairCrew, systemId).Forget();
        }

        /// <summary>
        /// Arriving at a system that is already at full health idles the crew instead of starting
        /// repairs.
        /// </summary>
        internal void NotifyRepairCrewArrived(string crewId)
        {
            if (!TryGetRepairCrew(crewId, out RepairCrew repairCrew))
                return;

            // Crew was already unassigned before arrival timer expired.
            if (!repairCrew.HasTargetSystem() || repairCrew.Status == RepairCrewStatus.Idle)
                return;

            if (IsSystemFullyRepaired(repairCrew.TargetSystem))
            {
                SetCrewIdle(repairCrew);
                return;
            }

            // Cancelling here stops a pending fail-safe when the real arrival comes before 20
            // seconds.
            CancelArrivalFailSafe(crewId);
            // Entering Repairing starts the random help-request timer through SetCrewStatus.
            SetCrewStatus(repairCrew, RepairCrewStatus.Repairing);
        }

        /// <summary>
        /// Clears a raised help request so the crew repairs again on the next tick, then starts a
        /// new random timer for its next request. Does nothing if no request is pending.
        /// </summary>
        internal void FulfillRepairCrewHelpRequest(string crewId)
        {
            if (!TryGetRepairCrew(crewId, out RepairCrew repairCrew))
                return;

            if (!repairCrewState.IsRepairCrewHelpRequested(crewId))
                return;

            repairCrewState.SetRepairCrewHelpRequested(crewId, false);
            RefreshHelpRequestTimer(repairCrew);
        }

        private async UniTaskVoid BeginArrivalFailSafeAsync(RepairCrew repairCrew, string expectedSystemId)
        {
            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            // Overwrites any earlier entry for this crew; AssignRepairCrew has already cancelled
            // that earlier timer.
            _arrivalFailSafeTokens[repairCrew.CrewId] = cancellationTokenSource;

            try
            {
                await UniTask.Delay(
                    System.TimeSpan.FromSeconds(CrewArrivalFailSafeSeconds),
                    cancellationToken: cancellationTokenSource.Token);

                // Ignore stale failsafes from previous assignments.
                if (!repairCrew.IsAssignedToSystem(expectedSystemId))
                    return;

                if (repairCrew.Status != RepairCrewStatus.InTransit)
                    return;

                NotifyRepairCrewArrived(repairCrew.CrewId);
            }
            catch (System.OperationCanceledException)
            {
                // Cancelled by new assignment/unassignment/destroy.
            }
            finally
            {
                // Removes the entry only if it is still this call's own source, so a newer timer
                // for the same crew is left in place.
                if (_arrivalFailSafeTokens.TryGetValue(repairCrew.CrewId, out System.Threading.CancellationTokenSource current) &&
                    ReferenceEquals(current, cancellationTokenSource))
                {
                    _ = _arrivalFailSafeTokens.Remove(repairCrew.CrewId);
                }

                cancellationTokenSource.Dispose();
            }
        }

        private void SetIdleForFullyRepairedCrews()
        {
            foreach (RepairCrew repairCrew in repairCrews)
            {
                if (!ShouldSetCrewIdleForFullyRepairedSystem(repairCrew))
                    continue;

                SetCrewIdle(repairCrew);
            }
        }

        /// <summary>
        /// Both timers are cancelled before the assignment is cleared so neither can fire against
        /// it. The local crew is then reset, and an empty assignment, no help request and the
        /// status Idle are written to repairCrewState.
        /// </summary>
        private void SetCrewIdle(RepairCrew repairCrew)
        {
            CancelArrivalFailSafe(repairCrew.CrewId);
            CancelHelpRequestTimer(repairCrew.CrewId);

            repairCrew.ClearAssignment();
            repairCrewState.SetRepairCrewAssignment(repairCrew.CrewId, string.Empty);
            repairCrewState.SetRepairCrewHelpRequested(repairCrew.CrewId, false);
            repairCrewState.SetRepairCrewStatus(repairCrew.CrewId, nameof(RepairCrewStatus.Idle));
        }

        private void SetCrewStatus(RepairCrew repairCrew, RepairCrewStatus status)
        {
            repairCrew.SetStatus(status);
            repairCrewState.SetRepairCrewStatus(repairCrew.CrewId, status.ToString());
            // Every status change here restarts or cancels the help timer, so this class starts a
            // timer only for a crew that is Repairing.
            RefreshHelpRequestTimer(repairCrew);
        }

        private void RefreshHelpRequestTimer(RepairCrew repairCrew)
        {
            CancelHelpRequestTimer(repairCrew.CrewId);

            if (!ShouldStartHelpRequestTimer(repairCrew))
                return;

            BeginHelpRequestTimerAsync(repairCrew, repairCrew.TargetSystem).Forget();
        }

        /// <summary>
        /// A crew with a pending help request does no repairs until FulfillRepairCrewHelpRequest
        /// clears the flag.
        /// </summary>
        private bool CanRepairAssignedSystem(RepairCrew repairCrew)
        {
            if (repairCrew.Status != RepairCrewStatus.Repairing)
                return false;

            if (!repairCrew.HasTargetSystem())
                return false;

            if (repairCrewState.IsRepairCrewHelpRequested(repairCrew.CrewId))
                return false;

            return !IsSystemFullyRepaired(repairCrew.TargetSystem);
        }

        private bool ShouldSetCrewIdleForFullyRepairedSystem(RepairCrew repairCrew)
        {
            if (repairCrew.Status != RepairCrewStatus.Repairing)
                return false;

            if (!repairCrew.HasTargetSystem())
                return false;

            return IsSystemFullyRepaired(repairCrew.TargetSystem);
        }

        private bool ShouldStartHelpRequestTimer(RepairCrew repairCrew)
        {
            if (repairCrew.Status != RepairCrewStatus.Repairing)
                return false;

            if (!repairCrew.HasTargetSystem())
                return false;

            if (IsSystemFullyRepaired(repairCrew.TargetSystem))
                return false;

            return !repairCrewState.IsRepairCrewHelpRequested(repairCrew.CrewId);
        }

        /// <summary>
        /// After a random delay the crew raises a help request in repairCrewState, which stops its
        /// repairs. The checks after the delay run again because the assignment, the status, the
        /// system's health or the flag may have changed while it waited.
        /// </summary>
        private async UniTaskVoid BeginHelpRequestTimerAsync(RepairCrew repairCrew, string expectedSystemId)
        {
            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            _helpRequestTokens[repairCrew.CrewId] = cancellationTokenSource;

            try
            {
                float delaySeconds = GetRandomHelpRequestDelaySeconds();
                await UniTask.Delay(
                    System.TimeSpan.FromSeconds(delaySeconds),
                    cancellationToken: cancellationTokenSource.Token);

                if (!repairCrew.IsAssignedToSystem(expectedSystemId))
                    return;

                if (repairCrew.Status != RepairCrewStatus.Repairing)
                    return;

                if (IsSystemFullyRepaired(expectedSystemId))
                    return;

                if (repairCrewState.IsRepairCrewHelpRequested(repairCrew.CrewId))
                    return;

                repairCrewState.SetRepairCrewHelpRequested(repairCrew.CrewId, true);
            }
            catch (System.OperationCanceledException)
            {
                // Cancelled by status change/unassignment/system repaired.
            }
            finally
            {
                if (_helpRequestTokens.TryGetValue(repairCrew.CrewId, out System.Threading.CancellationTokenSource current) &&
                    ReferenceEquals(current, cancellationTokenSource))
                {
                    _ = _helpRequestTokens.Remove(repairCrew.CrewId);
                }

                cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// Clamps the configured bounds. Example: min -3 and max 5 give Random.Range(0, 5); min 10
        /// and max 4 give exactly 10.
        /// </summary>
        private float GetRandomHelpRequestDelaySeconds()
        {
            float minDelay = Mathf.Max(0.0f, settings.minHelpRequestIntervalSeconds);
            float maxDelay = Mathf.Max(minDelay, settings.maxHelpRequestIntervalSeconds);

            if (!Mathf.Approximately(minDelay, maxDelay))
                return Random.Range(minDelay, maxDelay);

            return minDelay;
        }

        /// <summary>
        /// Full health means a health percent of at least 1.0, so 0.999 still counts as damaged.
        /// </summary>
        private bool IsSystemFullyRepaired(string systemId) =>
            systemHealthController.GetHealthPercentForSystem(systemId) >= 1.0f;

        /// <summary>
        /// Uses an exact, case-sensitive match on CrewId; the first matching crew wins.
        /// </summary>
        private bool TryGetRepairCrew(string crewId, out RepairCrew repairCrew)
        {
            foreach (RepairCrew candidate in repairCrews)
            {
                if (!candidate.CrewId.Equals(crewId, System.StringComparison.Ordinal))
                    continue;

                repairCrew = candidate;
                return true;
            }

            repairCrew = null;
            return false;
        }

/// <summary>
/// Changes the stored config's value, so the repair amount changes from the next tick on.
/// </summary>
internal void SetRepairSpeed(float value)
{
    settings.repairAmountPerSecond = value;
}
    

        private void CancelArrivalFailSafe(string crewId)
        {
            // The entry is removed before Cancel, so the cancelled timer's finally block finds no
            // entry of its own to remove.
            if (!_arrivalFailSafeTokens.TryGetValue(crewId, out System.Threading.CancellationTokenSource cancellationSource))
                return;

            _ = _arrivalFailSafeTokens.Remove(crewId);
            cancellationSource.Cancel();
            cancellationSource.Dispose();
        }

        private void CancelAllArrivalFailSafes()
        {
            foreach (System.Threading.CancellationTokenSource cancellationSource in _arrivalFailSafeTokens.Values)
            {
                cancellationSource.Cancel();
                cancellationSource.Dispose();
            }

            _arrivalFailSafeTokens.Clear();
        }
        
        private void CancelHelpRequestTimer(string crewId)
        {
            // Remove and the lookup happen in one step; a missing id is ignored.
            if (!_helpRequestTokens.Remove(crewId, out System.Threading.CancellationTokenSource cancellationSource))
                return;

            cancellationSource.Cancel();
            cancellationSource.Dispose();
        }

        private void CancelAllHelpRequestTimers()
        {
            foreach (System.Threading.CancellationTokenSource cancellationSource in _helpRequestTokens.Values)
            {
                cancellationSource.Cancel();
                cancellationSource.Dispose();
            }

            _helpRequestTokens.Clear();
        }
    }

    /// <summary>
    /// Holds one crew's local copy of its assignment and status, which SetCrewIdle and
    /// SetCrewStatus mirror into repairCrewState.
    /// </summary>
    [System.Serializable]
    public class RepairCrew
    {
        [SerializeField] string crewId;
        public string CrewId => crewId;

        [SerializeField] string targetSystem;
        public string TargetSystem => targetSystem;

        [SerializeField] RepairCrewStatus status;
        public RepairCrewStatus Status => status;

        public void SetTargetSystem(string systemId) => targetSystem = systemId;

        public void SetStatus(RepairCrewStatus value) => status = value;

        public void ClearAssignment()
        {
            // Set to empty rather than null, so HasTargetSystem returns false and
            // IsAssignedToSystem fails for any non-empty id.
            targetSystem = string.Empty;
            status = RepairCrewStatus.Idle;
        }

        public bool HasTargetSystem() => !string.IsNullOrEmpty(targetSystem);

        public bool IsAssignedToSystem(string systemId) => targetSystem == systemId;
    }
}
