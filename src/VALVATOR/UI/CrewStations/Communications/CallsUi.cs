/*
 * Runs a ship's communications station UI. Each comm signal the antenna reports in range gets a
 * fixed point on a 0 to 1 spectrum, and those points are drawn as spikes after a debounce. The
 * signal nearest the spectrum cursor becomes the antenna's selection, and one of four panels is
 * shown according to call status. Button clicks never change panels directly: they run a
 * "Communications.SetCallStatus" cue for the assigned ship, and panels change only when a
 * CallStatusChangedSignal for that ship arrives. Listeners added in OnEnable are removed in
 * OnDisable, which also cancels any pending spectrum redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Audio;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship.Communications;
using VALVATOR.Ship.Shared;
using EditorAttributes;
using UnityEngine;
using ZLinq;

namespace VALVATOR.UI.CrewStations.Communications
{
    public class CallsUi : MonoBehaviour
    {
        [SerializeField]
        private CommunicationsAntenna communicationsAntenna;

        /// <summary>
        /// These mirror the last CallStatusChangedSignal received for this ship. otherParty is sent
        /// back unchanged when an incoming call is accepted.
        /// </summary>
        [SerializeField] [ReadOnly] private CallStatus callStatus;
        [SerializeField] [ReadOnly] private string otherParty;

        [Header("Call In Progress")]
        [SerializeField]
        private GameObject callInProgressContainer;
        [SerializeField]
        private TMPro.TextMeshProUGUI callInProgressTitle;
        [SerializeField]
        private HexButton hangUpButton;

        [Header("Incoming Call")]
        [SerializeField]
        private GameObject incomingCallContainer;
        [SerializeField]
        private TMPro.TextMeshProUGUI incomingCallTitle;
        [SerializeField]
        private HexButton acceptButton;
        [SerializeField]
        private HexButton declineButton;

        [Header("Outgoing Call")]
        [SerializeField]
        private GameObject outgoingCallContainer;
        [SerializeField]
        private TMPro.TextMeshProUGUI outgoingCallTitle;
        [SerializeField]
        private HexButton cancelButton;

        [Header("Signal Spectrum")]
        [SerializeField]
        private SignalSpectrumController signalSpectrumController;
        [SerializeField]
        private GameObject signalSpectrumContainer;

        [SerializeField] private CommunicationTargetDetailsUi targetDetailsUi;
        [SerializeField] private HexButton callButton;

        /// <summary>
        /// Set by SensorBlipVisibilityChangedSignal. When false, the spectrum is drawn with no
        /// spikes, but spectrumPositions is kept and UpdateSelection can still select signals.
        /// </summary>
        [SerializeField] [ReadOnly] protected bool showCommSignals = true;
        /// <summary>
        /// Last cursor value passed to UpdateSelection, in the same 0 to 1 range as the signal
        /// positions.
        /// </summary>
        [SerializeField] [ReadOnly] private float currentPosition;
        
        [Header("Selection")]
        [SerializeField] private float maxSelectionDistance = 0.004f;

        [Space(10)]
        [SerializeField] private SerializedDictionary<int, SpectrumPosition> spectrumPositions = new SerializedDictionary<int, SpectrumPosition>();
        
        public bool ShowCommSignals => showCommSignals;
        
        private const int SpectrumUpdateDebounceMs = 500;
        /// <summary>
        /// Owns the pending debounced redraw. It is replaced on every redraw request and is null
        /// when nothing is pending.
        /// </summary>
        private CancellationTokenSource _spectrumUpdateCts;
        

        private void OnEnable()
        {
            callButton.onClick.AddListener(OnCallButtonClicked);
            acceptButton.onClick.AddListener(OnAcceptButtonClicked);
            declineButton.onClick.AddListener(OnDeclineButtonClicked);
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
            hangUpButton.onClick.AddListener(OnHangUpButtonClicked);
            
            communicationsAntenna.OnCommSignalInRangeAddedEvent += OnCommSignalAdded;
            communicationsAntenna.OnCommSignalInRangeRemovedEvent += OnCommSignalRemoved;
            
            signalSpectrumController.OnCenterPositionChanged += UpdateSelection;
            
            Signals.Get<CallStatusChangedSignal>().AddListener(OnCallStatusChanged);
            Signals.Get<SensorBlipVisibilityChangedSignal>().AddListener(BlipVisibilityChanged);
        }
        
        private void OnDisable()
        {
            callButton.onClick.RemoveListener(OnCallButtonClicked);
            acceptButton.onClick.RemoveListener(OnAcceptButtonClicked);
            declineButton.onClick.RemoveListener(OnDeclineButtonClicked);
            cancelButton.onClick.RemoveListener(OnCancelButtonClicked);
            hangUpButton.onClick.RemoveListener(OnHangUpButtonClicked);
            
            communicationsAntenna.OnCommSignalInRangeAddedEvent -= OnCommSignalAdded;
            communicationsAntenna.OnCommSignalInRangeRemovedEvent -= OnCommSignalRemoved;
            
            signalSpectrumController.OnCenterPositionChanged -= UpdateSelection;
            
            Signals.Get<CallStatusChangedSignal>().RemoveListener(OnCallStatusChanged);
            Signals.Get<SensorBlipVisibilityChangedSignal>().RemoveListener(BlipVisibilityChanged);
            CancelPendingSpectrumUpdate();
        }

        private void Start()
        {
            // Matches the panel layout for CallStatus.None until the first status signal arrives,
            // then selects from the controller's current cursor.
            signalSpectrumContainer.SetActive(true);
            callInProgressContainer.SetActive(false);
            incomingCallContainer.SetActive(false);
            outgoingCallContainer.SetActive(false);
            
            UpdateSelection(signalSpectrumController.GetCenterPosition());
        }
        
        private void OnCommSignalAdded(SpawnedObject spawnedObject)
        {
            // A repeated add is ignored, so the signal keeps its first position and Dictionary.Add
            // does not throw on a duplicate key.
            if (spectrumPositions.ContainsKey(spawnedObject.Id))
            {
                return;
            }
            
            var spectrumPosition = GetNextSignalSpectrumPosition();
            var spectrumEntry = new SpectrumPosition { position = spectrumPosition, spawnedObject = spawnedObject };
            spectrumPositions.Add(spawnedObject.Id, spectrumEntry);
            
            UpdateSignalSpectrum();
        }
        
        private void OnCommSignalRemoved(SpawnedObject spawnedObject)
        {
            // Removing an id that is absent does nothing, but a redraw is still scheduled.
            spectrumPositions.Remove(spawnedObject.Id);
            
            UpdateSignalSpectrum();
        }
        
        /// <summary>
        /// Cancelling the previous request first means a burst of adds and removes within 500 ms
        /// yields one redraw of the final state.
        /// </summary>
        private void UpdateSignalSpectrum()
        {
            CancelPendingSpectrumUpdate();
            _spectrumUpdateCts = new CancellationTokenSource();
            var token = _spectrumUpdateCts.Token;

            UpdateSignalSpectrumAfterDelay(token).Forget();
        }

        /// <summary>
        /// Cancel and Dispose are guarded separately so an already-disposed source does not stop
        /// the field being cleared. The null lets the next call skip straight through.
        /// </summary>
        private void CancelPendingSpectrumUpdate()
        {
            if (_spectrumUpdateCts == null)
            {
                return;
            }

            try
            {
                _spectrumUpdateCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                _spectrumUpdateCts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            _spectrumUpdateCts = null;
        }
        
        private async UniTaskVoid UpdateSignalSpectrumAfterDelay(CancellationToken token)
        {
            try
            {
                // Cancelling the token makes Delay throw OperationCanceledException. That is
                // caught below, so a superseded request never reaches SetSpikePositions.
                await UniTask.Delay(SpectrumUpdateDebounceMs, cancellationToken: token);
                // Makes sure the spectrum controller is touched on Unity's main thread.
                await UniTask.SwitchToMainThread();
                
                // With signals hidden this list stays empty, which clears every spike.
                var signalSpikePositions = new List<float>();
                if (showCommSignals)
                {
                    foreach (var signalSpikePosition in spectrumPositions)
                    {
                        signalSpikePositions.Add(signalSpikePosition.Value.position);
                    }
                }

                signalSpectrumController.SetSpikePositions(signalSpikePositions);
            }
            catch (OperationCanceledException)
            {
                // Debounce canceled, ignore.
            }
        }
        
        private void OnCallStatusChanged(int targetObjectId, CallStatus newCallStatus, string newOtherParty)
        {
            // The signal is global, so only events for this antenna's own ship are applied.
            if (targetObjectId != communicationsAntenna.AssignedShip.Id)
            {
                return;
            }

            callStatus = newCallStatus;
            otherParty = newOtherParty;
            
            // All three titles get the same text because only one panel is visible at a time.
            callInProgressTitle.text = GetOtherPartyName(otherParty);
            incomingCallTitle.text = GetOtherPartyName(otherParty);
            outgoingCallTitle.text = GetOtherPartyName(otherParty);

            // For each of None, Incoming, Outgoing and InProgress, exactly one of the four
            // containers ends up active.
            callInProgressContainer.SetActive(callStatus == CallStatus.InProgress);
            incomingCallContainer.SetActive(callStatus == CallStatus.Incoming);
            outgoingCallContainer.SetActive(callStatus == CallStatus.Outgoing);
            signalSpectrumContainer.SetActive(callStatus == CallStatus.None);
        }
        
        private static string GetOtherPartyName(string otherPartyName)
        {
            // Any name carrying the prefix added in OnCallButtonClicked is replaced by a generic
            // label. For example, "(Unidentified) Kestrel" becomes "UNIDENTIFIED OBJECT", while
            // "Kestrel" becomes "KESTREL".
            var newName = otherPartyName.Contains("(Unidentified) ") ? "Unidentified Object" : otherPartyName;
            return newName.ToUpper(CultureInfo.CurrentCulture);
        }

        private void OnCallButtonClicked()
        {
            // With nothing selected on the spectrum there is no one to call.
            if (communicationsAntenna.SelectedObject == null)
            {
                return;
            }

            var otherParty = communicationsAntenna.SelectedObject.CharacterState.CharacterName;

            // Parties this ship has not identified are marked with a prefix, so GetOtherPartyName
            // shows them only as an unidentified object.
            if (!IsIdentified(communicationsAntenna.SelectedObject))
            {
                otherParty = "(Unidentified) " + otherParty;
            }
            
            // The status is sent as the string from CallStatusToString, not as the enum.
            var callPayload = new
            {
                status = CommunicationsState.CallStatusToString(CallStatus.Outgoing),
                otherParty = otherParty
            };

            Cue.CreateAndExecute("Communications.SetCallStatus", callPayload, communicationsAntenna.AssignedShip.Id);
        }

        private void OnAcceptButtonClicked()
        {
            // Reuses the otherParty received with the Incoming status, so the accepted call keeps
            // the same name.
            var callPayload = new
            {
                status = CommunicationsState.CallStatusToString(CallStatus.InProgress),
                otherParty = otherParty
            };
            
            Cue.CreateAndExecute("Communications.SetCallStatus", callPayload, communicationsAntenna.AssignedShip.Id);
        }

        private void OnHangUpButtonClicked()
        {
            EndCall();
        }
        
        private void OnCancelButtonClicked()
        {
            EndCall();
        }

        private void OnDeclineButtonClicked()
        {
            EndCall();
        }
        
        /// <summary>
        /// Hang up, cancel and decline all send this same request. Status None with an empty party
        /// brings the spectrum panel back once the status signal returns.
        /// </summary>
        private void EndCall()
        {
            var callPayload = new
            {
                status = CommunicationsState.CallStatusToString(CallStatus.None),
                otherParty = ""
            };

            Cue.CreateAndExecute("Communications.SetCallStatus", callPayload, communicationsAntenna.AssignedShip.Id);
        }
        
        /// <summary>
        /// Scans every signal for the one closest to the cursor on a circular 0 to 1 scale. For
        /// example, with the cursor at 0.998 and a signal at 0.001, the raw distance is 0.997 and
        /// the wrapped distance is 0.003. That is within the default 0.004, so the signal is
        /// selected.
        /// </summary>
        private void UpdateSelection(float value)
        {
            currentPosition = value;
            
            if (spectrumPositions == null || spectrumPositions.Count == 0)
            {
                // No signals means nothing can be selected, so any previous selection is cleared.
                communicationsAntenna.SelectCharacter(null);
                return;
            }
            
            // Find the character closest to the cursor position
            var targetObjectId = -1;
            var smallestDistance = float.MaxValue;
            
            foreach (var entry in spectrumPositions.AsValueEnumerable())
            {
                SpectrumPosition spectrumEntry = entry.Value;
                // Calculate distance accounting for wraparound (mod 1)
                var characterPos = spectrumEntry.position;

                var distance = Mathf.Abs(currentPosition - characterPos);

                // Handle wraparound
                distance = Mathf.Min(distance, 1f - distance);

                // The comparison is strict, so on a tie the first entry in enumeration order is
                // kept.
                if (distance < smallestDistance)
                {
                    smallestDistance = distance;
                    targetObjectId = entry.Key;
                }
            }
            
            // targetObjectId stays -1 only if no distance fell below float.MaxValue.
            if (targetObjectId == -1 || smallestDistance > maxSelectionDistance)
            {
                communicationsAntenna.SelectCharacter(null);
                return;
            }
            
            var closestObject = spectrumPositions[targetObjectId];
            communicationsAntenna.SelectCharacter(closestObject.spawnedObject);
        }
        
        /// <summary>
        /// First tries random points that keep clear of existing signals. If that fails, it falls
        /// back to the middle of the widest gap. Distances here are plain differences, not wrapped
        /// as in UpdateSelection.
        /// </summary>
        private float GetNextSignalSpectrumPosition()
        {
            var positions = spectrumPositions.Values.AsValueEnumerable().ToList();
            
            if (positions.Count == 0)
            {
                return UnityEngine.Random.value;
            }
            
            const int maxAttempts = 30;
            // tuned small constants: allow nearby spawns when crowded
            var minDistanceBase = Mathf.Max(0.02f, 0.08f / Mathf.Sqrt(positions.Count));

            // Up to 30 uniform candidates are tried, and the first one at least minDistanceBase
            // from every existing position is returned.
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                var candidate = UnityEngine.Random.value;
                var ok = true;
                for (var i = 0; i < positions.Count; i++)
                {
                    var dist = Mathf.Abs(candidate - positions[i].position);
                    if (dist < minDistanceBase)
                    {
                        ok = false;
                        break;
                    }
                }

                if (ok)
                {
                    return candidate;
                }
            }
            
            // Fallback: positions are sorted so the gaps before the first signal, between
            // neighbours and after the last can be measured in one pass.
            var sorted = positions.AsValueEnumerable().OrderBy(x => x.position).ToList();

            var bestStart = 0f;
            var bestEnd = 1f;
            // Starting below zero makes the gap before the first signal always count, even when it
            // is zero. Later gaps replace it only if strictly larger.
            var bestGap = -1f;

            // gap before first
            var firstStart = 0f;
            var firstEnd = sorted[0].position;
            var firstGap = firstEnd - firstStart;
            if (firstGap > bestGap)
            {
                bestGap = firstGap;
                bestStart = firstStart;
                bestEnd = firstEnd;
            }

            // gaps between
            var previous = sorted[0].position;
            for (var i = 1; i < sorted.Count; i++)
            {
                var currentPos = sorted[i].position;
                var gap = currentPos - previous;
                if (gap > bestGap)
                {
                    bestGap = gap;
                    bestStart = previous;
                    bestEnd = currentPos;
                }
                previous = currentPos;
            }

            // gap after last
            var lastStart = previous;
            var lastEnd = 1f;
            var lastGap = lastEnd - lastStart;
            if (lastGap > bestGap)
            {
                bestGap = lastGap;
                bestStart = lastStart;
                bestEnd = lastEnd;
            }

            // Pick midpoint of largest gap with slight jitter to stay away from edges
            var mid = (bestStart + bestEnd) * 0.5f;

            // jitter margin scaled down for small gaps
            var margin = Mathf.Min(minDistanceBase * 0.5f, bestGap * 0.5f - 0.001f);
            // The jitter margin is the smaller of half minDistanceBase and half the gap minus
            // 0.001, floored at zero. For example, four signals and a gap from 0.2 to 0.5 give a
            // margin of min(0.02, 0.149) = 0.02 around the midpoint 0.35, so the result falls in
            // 0.33 to 0.37.
            if (margin < 0f)
            {
                margin = 0f;
            }

            // Keeps the random range 0.0001 inside the gap's ends so the new point does not land
            // exactly on a neighbour.
            var lerpStart = Mathf.Clamp(mid - margin, bestStart + 0.0001f, bestEnd - 0.0001f);
            var lerpEnd = Mathf.Clamp(mid + margin, bestStart + 0.0001f, bestEnd - 0.0001f);
            var jittered = UnityEngine.Random.Range(lerpStart, lerpEnd);
            // Keeps the result within the spectrum's 0 to 1 range.
            return Mathf.Clamp(jittered, 0f, 1f);
        }
        
        /// <summary>
        /// Returns false if the object, its character state or its IdentifiedBy collection is null.
        /// The assigned ship always counts as identifying itself; any other object counts only if
        /// the ship's id is in IdentifiedBy.
        /// </summary>
        private bool IsIdentified(SpawnedObject selectedObject)
        {
            if (selectedObject == null || selectedObject.CharacterState == null ||
                selectedObject.CharacterState.IdentifiedBy == null)
            {
                return false;
            }

            if (selectedObject.Id == communicationsAntenna.AssignedShip.Id)
            {
                return true;
            }

            return selectedObject.CharacterState.IdentifiedBy.Contains(communicationsAntenna.AssignedShip.Id);
        }

        /// <summary>
        /// Marked Serializable so its entries can be serialized with spectrumPositions and shown in
        /// the Inspector.
        /// </summary>
        [Serializable]
        private class SpectrumPosition
        {
            public float position;
            public SpawnedObject spawnedObject;
        }

        /// <summary>
        /// Acts only on this ship's visibility changes. It schedules a debounced redraw so the
        /// spikes appear or vanish after the delay, while selection keeps working on the stored
        /// positions.
        /// </summary>
        private void BlipVisibilityChanged(int targetObjectId, bool value)
        {
            if (communicationsAntenna.AssignedShip.Id != targetObjectId)
            {
                return;
            }
            
            showCommSignals = value;
            UpdateSignalSpectrum();
        }
    }
}
