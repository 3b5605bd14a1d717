/*
 * Drives a ship's repairs station screen on the client. It mirrors the repair crews' assignments,
 * statuses and help requests received through signals, moves each crew's marker across a
 * normalized ship map, and turns operator input on five gizmos into cues. Each incoming signal is
 * filtered by the assigned ship id and updates a RepairCrewClientState for its crew;
 * RefreshCrewRoute, RefreshActiveCrewMovement and RefreshCrewUi then rebuild the route, the Update
 * gate and the labels. Routes come from an A* search over a WalkabilityGrid built from a mask
 * sprite, which is then simplified and corner-smoothed, or are a straight line when no grid
 * exists. Init supplies the settings behind the configured map points and gizmo labels, and
 * sprites and the mask are requested only once the ship id is set.
 */
using System;
using System.Collections.Generic;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Ship;
using VALVATOR.Ship.CrewStations.Repairs;
using deVoid.Utils;
using TMPro;
using Mirror;
using Template.UI;
using UnityEngine;
using UnityEngine.UI;
using AYellowpaper.SerializedCollections;
using EditorAttributes;
using Template.Scripts.UI;
using Template.Scripts.Utilities;

namespace VALVATOR.UI.CrewStations.Repairs
{
    /// <summary>
    /// Implements IRepairsModuleSettingsConsumer, so settings arrive through Init. All other input
    /// arrives as signals or gizmo and button events, and every signal handler ignores events whose
    /// target id is not assignedShip.Id.
    /// </summary>
    public class RepairsUi : MonoBehaviour, IRepairsModuleSettingsConsumer
    {
        [Header("Gizmos")]
        [SerializeField] private SliderGizmo sliderGizmoA;
        [SerializeField] private SliderGizmo sliderGizmoB;
        [SerializeField] private FlipSwitchGizmo flipSwitchGizmoA;
        [SerializeField] private FlipSwitchGizmo flipSwitchGizmoB;
        [SerializeField] private HexButtonGizmo hexButtonGizmo;
        /// <summary>
        /// Gates Update. It is true while at least one crew is in transit without a pending
        /// arrival, or is returning to idle. It is recomputed only by RefreshActiveCrewMovement, so
        /// any change to a crew's status or flags must be followed by that call, or the markers
        /// freeze or keep ticking.
        /// </summary>
        bool _hasActiveCrewMovement;

        [Header("Repair Crews")]
        [SerializeField] private float crewMoveSpeed = 1f;
        /// <summary>
        /// Used both as the distance a crew stops short of its assigned system and as the radius
        /// within which a crew already counts as at its idle point. A value of 0 means crews walk
        /// exactly onto the point.
        /// </summary>
        [SerializeField] private float arrivalThreshold = 0.07f;

        [Header("Pathfinding")]
        [SerializeField, ReadOnly] private Sprite walkabilityMask;
        /// <summary>
        /// Null until a mask has been converted successfully, and reset to null whenever a new mask
        /// arrives. While null, BuildMovementRoute falls back to one straight waypoint.
        /// </summary>
        private WalkabilityGrid _walkabilityGrid;

        [Header("Parent References")]
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private StationModuleCanvasUi moduleCanvasUi;

        [Header("Systems")]
        [SerializeField] private GameObject selectedSystemContainer;
        [SerializeField] private TextMeshProUGUI selectedSystemLabel;
        [SerializeField] private Slider selectedSystemSlider;
        [SerializeField] private TextMeshProUGUI assignCrewLabel;
        /// <summary>
        /// Keyed by system id. Keys are matched against crew assignment strings and settings point
        /// ids. The stealth and hyperdrive handlers index this dictionary directly, so those two
        /// keys must exist.
        /// </summary>
        [Space(10), SerializeField] private SerializedDictionary<string, RepairSystem> systems = new();

        [Header("Repair Crews")]
        [SerializeField, ReadOnly] private string crewName;
        [SerializeField, ReadOnly] private Sprite crewSprite;
        [SerializeField, ReadOnly] private Sprite gizmoButtonIcon;
        /// <summary>
        /// Each entry's crewId is the key for both _crewStates and _crewUiById. A repeated id makes
        /// the later entry replace the earlier one in both maps.
        /// </summary>
        [SerializeField, Space(10)] private RepairCrewUi[] repairCrews;
        [SerializeField] private Image[] crewIcons;

        [Header("Ship")]
        [SerializeField] private Image shipImage;
        [SerializeField] private ShowAndHideEffect shipShowEffect;
        [SerializeField, ReadOnly] private Sprite shipSprite;

        /// <summary>
        /// StealthSystemId and HyperdriveSystemId must match keys in systems. The two labels are
        /// the verbs shown on a crew's status line.
        /// </summary>
        const string StealthSystemId = "Stealth";
        const string HyperdriveSystemId = "Hyperdrive";
        const string TransitLabel = "HEADING TO";
        const string RepairingLabel = "REPAIRING";

        string _selectedSystemId;
        /// <summary>
        /// Starts as defaults so that the lookups that check _settings for null still work before
        /// Init runs. Init replaces it.
        /// </summary>
        RepairsModuleSettings _settings = new();
        /// <summary>
        /// The client-side record of every crew seen so far. Entries are made in Awake and lazily
        /// by GetOrCreateCrewState for ids that arrive by signal.
        /// </summary>
        readonly Dictionary<string, RepairCrewClientState> _crewStates = new();
        readonly Dictionary<string, RepairCrewUi> _crewUiById = new();

        void SubscribeToGizmoEvents()
        {
            sliderGizmoA.OnSliderValueChanged.AddListener(OnSliderGizmoAChanged);
            sliderGizmoB.OnSliderValueChanged.AddListener(OnSliderGizmoBChanged);
            flipSwitchGizmoA.OnSwitched += OnFlipSwitchGizmoAChanged;
            flipSwitchGizmoB.OnSwitched += OnFlipSwitchGizmoBChanged;
            hexButtonGizmo.OnClick.AddListener(OnHexButtonGizmoClicked);
            // The sprite reply comes back through this signal, not as a return value of
            // FetchGizmoButtonSprite.
            Signals.Get<RepairGizmoButtonSpriteChangedSignal>().AddListener(OnGizmoButtonSpriteChanged);
        }

        void UnsubscribeFromGizmoEvents()
        {
            sliderGizmoA.OnSliderValueChanged.RemoveListener(OnSliderGizmoAChanged);
            sliderGizmoB.OnSliderValueChanged.RemoveListener(OnSliderGizmoBChanged);
            flipSwitchGizmoA.OnSwitched -= OnFlipSwitchGizmoAChanged;
            flipSwitchGizmoB.OnSwitched -= OnFlipSwitchGizmoBChanged;
            hexButtonGizmo.OnClick.RemoveListener(OnHexButtonGizmoClicked);
            Signals.Get<RepairGizmoButtonSpriteChangedSignal>().RemoveListener(OnGizmoButtonSpriteChanged);
        }

        /// <summary>
        /// Labels come from the current _settings, so this must run after _settings is assigned in
        /// Init.
        /// </summary>
        void PopulateGizmos()
        {
            sliderGizmoA.PopulateUi(
                _settings.sliderA.title,
                _settings.sliderA.incrementLabels);

            sliderGizmoB.PopulateUi(
                _settings.sliderB.title,
                _settings.sliderB.incrementLabels);

            flipSwitchGizmoA.PopulateUi(_settings.flipSwitchA.label);
            flipSwitchGizmoB.PopulateUi(_settings.flipSwitchB.label);
            hexButtonGizmo.PopulateUi(_settings.button.title, _settings.button.label);
        }

        void FetchGizmoButtonSprite()
        {
            // Requests the button icon named by the settings sprite path for this ship. The answer
            // arrives asynchronously in OnGizmoButtonSpriteChanged.
            Signals.Get<RequestRepairGizmoButtonSpriteCommandSignal>()
                .Dispatch(assignedShip.Id, _settings.button.spritePath, null);
        }

        void OnGizmoButtonSpriteChanged(int targetObjectId, Sprite value)
        {
            // Replies meant for another ship are ignored. A null sprite leaves the current icon in
            // place.
            if (assignedShip.Id != targetObjectId) return;
            if (value == null) return;
            gizmoButtonIcon = value;
            hexButtonGizmo.SetIcon(gizmoButtonIcon);
        }

        /// <summary>
        /// Each gizmo change checks every crew's open help request against the gizmo's new value. A
        /// button click carries no value, so any open button request matches.
        /// </summary>
        void OnSliderGizmoAChanged(int value) =>
            TryFulfillMatchingHelpRequests(GizmoType.SliderA, sliderValue: value);

        void OnSliderGizmoBChanged(int value) =>
            TryFulfillMatchingHelpRequests(GizmoType.SliderB, sliderValue: value);

        void OnFlipSwitchGizmoAChanged(bool value) =>
            TryFulfillMatchingHelpRequests(GizmoType.FlipSwitchA, switchValue: value);

        void OnFlipSwitchGizmoBChanged(bool value) =>
            TryFulfillMatchingHelpRequests(GizmoType.FlipSwitchB, switchValue: value);

        void OnHexButtonGizmoClicked() =>
            TryFulfillMatchingHelpRequests(GizmoType.Button);

        /// <summary>
        /// Creates a request only when help is wanted and no request with visible text exists yet,
        /// so repeated UI refreshes do not pick a new random target. If no option can be built,
        /// HelpRequest stays null and the next refresh tries again.
        /// </summary>
        void EnsureHelpRequestInitialized(RepairCrewClientState state)
        {
            if (state == null || !state.IsHelpRequested) return;

            if (state.HelpRequest != null && !string.IsNullOrWhiteSpace(state.HelpRequest.DisplayText))
                return;

            state.HelpRequest = CreateRandomHelpRequest();
            state.IsHelpFulfillmentPending = false;
        }

        /// <summary>
        /// Builds every reachable target from the gizmos' present states and picks one uniformly
        /// with UnityEngine.Random.Range, whose upper bound is exclusive.
        /// </summary>
        RepairHelpRequest CreateRandomHelpRequest()
        {
            List<RepairHelpRequest> requestOptions = new();

            AddSliderHelpRequestOptions(requestOptions, sliderGizmoA, GizmoType.SliderA, "SLIDER A");
            AddSliderHelpRequestOptions(requestOptions, sliderGizmoB, GizmoType.SliderB, "SLIDER B");
            // Each switch is added twice and the button four times. A five-step slider adds four
            // entries, so with both sliders present the pool holds 8 slider, 4 switch and 4 button
            // entries, and the button is picked with probability 4/16.
            AddFlipSwitchHelpRequestOption(requestOptions, flipSwitchGizmoA, GizmoType.FlipSwitchA, "SWITCH A");
            AddFlipSwitchHelpRequestOption(requestOptions, flipSwitchGizmoA, GizmoType.FlipSwitchA, "SWITCH A");
            AddFlipSwitchHelpRequestOption(requestOptions, flipSwitchGizmoB, GizmoType.FlipSwitchB, "SWITCH B");
            AddFlipSwitchHelpRequestOption(requestOptions, flipSwitchGizmoB, GizmoType.FlipSwitchB, "SWITCH B");
            AddHexButtonHelpRequestOption(requestOptions, hexButtonGizmo);
            AddHexButtonHelpRequestOption(requestOptions, hexButtonGizmo);
            AddHexButtonHelpRequestOption(requestOptions, hexButtonGizmo);
            AddHexButtonHelpRequestOption(requestOptions, hexButtonGizmo);

            // Reached only when every gizmo reference is null.
            if (requestOptions.Count == 0) return null;

            int randomIndex = UnityEngine.Random.Range(0, requestOptions.Count);
            return requestOptions[randomIndex];
        }

        /// <summary>
        /// Adds one option for each integer value in the slider's rounded range except the current
        /// one. For example, range 0..4 with current value 2 yields targets 0, 1, 3 and 4. Each
        /// target's text uses the increment label, or the number itself when that label is blank.
        /// </summary>
        void AddSliderHelpRequestOptions(List<RepairHelpRequest> requestOptions, SliderGizmo sliderGizmo, GizmoType gizmoType, string fallbackTitle)
        {
            if (sliderGizmo == null || sliderGizmo.Slider == null) return;

            int currentValue = sliderGizmo.CurrentValue;
            int minValue = Mathf.RoundToInt(sliderGizmo.Slider.minValue);
            int maxValue = Mathf.RoundToInt(sliderGizmo.Slider.maxValue);
            string titleText = GetPreferredText(sliderGizmo.TitleText, fallbackTitle);

            for (int value = minValue; value <= maxValue; value++)
            {
                if (value == currentValue) continue;

                string incrementLabel = GetPreferredText(sliderGizmo.GetIncrementLabelText(value), value.ToString());
                requestOptions.Add(new RepairHelpRequest
                {
                    GizmoType = gizmoType,
                    SliderValue = value,
                    DisplayText = $"SET {titleText} TO {incrementLabel}",
                });
            }
        }

        /// <summary>
        /// The target is always the opposite of the switch's present state, so an ON switch yields
        /// a DISABLE request.
        /// </summary>
        void AddFlipSwitchHelpRequestOption(List<RepairHelpRequest> requestOptions, FlipSwitchGizmo flipSwitchGizmo, GizmoType gizmoType, string fallbackLabel)
        {
            if (flipSwitchGizmo == null) return;

            bool desiredState = !flipSwitchGizmo.CurrentState;
            string switchLabel = GetPreferredText(flipSwitchGizmo.LabelText, fallbackLabel);
            requestOptions.Add(new RepairHelpRequest
            {
                GizmoType = gizmoType,
                SwitchValue = desiredState,
                DisplayText = $"{(desiredState ? "ENABLE" : "DISABLE")} {switchLabel}",
            });
        }

        void AddHexButtonHelpRequestOption(List<RepairHelpRequest> requestOptions, HexButtonGizmo buttonGizmo)
        {
            if (buttonGizmo == null) return;

            string buttonLabel = BuildHexButtonLabel(buttonGizmo);
            requestOptions.Add(new RepairHelpRequest
            {
                GizmoType = GizmoType.Button,
                DisplayText = buttonLabel,
            });
        }

        /// <summary>
        /// Chooses the text by which parts are non-blank. With label PUSH and title RESET it gives
        /// "PUSH RESET"; with only the title it gives "PRESS RESET"; with neither it gives
        /// "BUTTON".
        /// </summary>
        string BuildHexButtonLabel(HexButtonGizmo buttonGizmo)
        {
            string titleText = GetPreferredText(buttonGizmo.TitleText, string.Empty);
            string buttonText = GetPreferredText(buttonGizmo.LabelText, string.Empty);

            if (!string.IsNullOrEmpty(titleText) && !string.IsNullOrEmpty(buttonText))
                return $"{buttonText} {titleText}";
            if (!string.IsNullOrEmpty(titleText))
                return $"PRESS {titleText}";
            if (!string.IsNullOrEmpty(buttonText))
                return $"PRESS {buttonText}";

            return "BUTTON";
        }

        /// <summary>
        /// Request text is shown only while the crew is Repairing. Line breaks and tabs become
        /// spaces, so the text stays on one line of the status label.
        /// </summary>
        string GetRequestText(RepairCrewClientState state)
        {
            if (state == null || !state.IsHelpRequested || state.Status != RepairCrewStatus.Repairing)
                return string.Empty;

            return (state.HelpRequest?.DisplayText ?? string.Empty)
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Replace("\t", " ")
                .Trim();
        }

        /// <summary>
        /// Also clears the pending flag and the chosen target. Callers pass true to keep help
        /// wanted while dropping the old request.
        /// </summary>
        void ResetHelpRequestState(RepairCrewClientState state, bool isHelpRequested = false)
        {
            if (state == null) return;
            state.IsHelpRequested = isHelpRequested;
            state.IsHelpFulfillmentPending = false;
            state.HelpRequest = null;
        }

        /// <summary>
        /// Re-checks open requests against the gizmos' present values. This lets a request be
        /// fulfilled when a crew starts Repairing or asks for help while a gizmo already shows the
        /// target. The button has no lasting state, so it is not included.
        /// </summary>
        void TryFulfillMatchingHelpRequestsForCurrentGizmoStates()
        {
            if (sliderGizmoA != null)
                TryFulfillMatchingHelpRequests(GizmoType.SliderA, sliderValue: sliderGizmoA.CurrentValue);
            if (sliderGizmoB != null)
                TryFulfillMatchingHelpRequests(GizmoType.SliderB, sliderValue: sliderGizmoB.CurrentValue);
            if (flipSwitchGizmoA != null)
                TryFulfillMatchingHelpRequests(GizmoType.FlipSwitchA, switchValue: flipSwitchGizmoA.CurrentState);
            if (flipSwitchGizmoB != null)
                TryFulfillMatchingHelpRequests(GizmoType.FlipSwitchB, switchValue: flipSwitchGizmoB.CurrentState);
        }

        /// <summary>
        /// Looks at every crew with an open, not-yet-pending request on the same gizmo. Sliders
        /// must match the exact value and switches the exact state; any open button request
        /// matches.
        /// </summary>
        void TryFulfillMatchingHelpRequests(GizmoType gizmoType, int? sliderValue = null, bool? switchValue = null)
        {
            foreach (KeyValuePair<string, RepairCrewClientState> entry in _crewStates)
            {
                string crewId = entry.Key;
                RepairCrewClientState state = entry.Value;
                if (state == null || !state.IsHelpRequested || state.IsHelpFulfillmentPending || state.HelpRequest == null)
                    continue;

                if (state.HelpRequest.GizmoType != gizmoType)
                    continue;

                bool requestMatches = gizmoType switch
                {
                    GizmoType.SliderA or GizmoType.SliderB => sliderValue.HasValue && state.HelpRequest.SliderValue == sliderValue.Value,
                    GizmoType.FlipSwitchA or GizmoType.FlipSwitchB => switchValue.HasValue && state.HelpRequest.SwitchValue == switchValue.Value,
                    GizmoType.Button => true,
                    _ => false,
                };

                if (!requestMatches)
                    continue;

                // Set before the cue is sent, so later gizmo events do not send a second cue for
                // the same crew. It is cleared only by ResetHelpRequestState or by a newly created
                // request.
                state.IsHelpFulfillmentPending = true;
                Cue.CreateAndExecute("Repairs.FulfillHelpRequest", new { crewId }, assignedShip.Id);
            }
        }

        static string GetPreferredText(string text, string fallback)
        {
            // Blank or whitespace-only text falls back; other text is returned trimmed.
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
        }

        /// <summary>
        /// A configured crew point from settings always wins and overwrites any stored position.
        /// Otherwise a position already set in the inspector is kept, and only if none exists is
        /// the marker's current layout captured as the idle point.
        /// </summary>
        void CaptureIdleRelativePosition(RepairCrewUi crew)
        {
            if (crew == null || crew.mapIndicator == null) return;

            if (_settings != null &&
                !string.IsNullOrEmpty(crew.crewId) &&
                _settings.TryGetRepairCrewPoint(crew.crewId, out var configuredLayout))
            {
                crew.SetIdleRelativePosition(configuredLayout);
                return;
            }

            if (crew.hasIdleRelativePosition) return;

            if (!TryGetIndicatorLayout(crew.mapIndicator, out var layout)) return;

            crew.SetIdleRelativePosition(layout);
        }

        /// <summary>
        /// Snaps a crew marker straight to its resting layout. TryGetDisplayedIndicatorLayout
        /// refuses for moving crews, so this never fights TryMoveCrewIndicator.
        /// </summary>
        void UpdateCrewIndicatorForState(string crewId)
        {
            if (!TryGetCrewUi(crewId, out var crewUi)) return;
            if (!_crewStates.TryGetValue(crewId, out var state)) return;
            if (!TryGetDisplayedIndicatorLayout(crewUi, state, out var layout)) return;

            SetIndicatorLayout(crewUi.mapIndicator, layout);
        }

        void UpdateCrewIndicatorMovements()
        {
            foreach (RepairCrewUi crew in repairCrews)
                TryMoveCrewIndicator(crew);
        }

        /// <summary>
        /// Advances one moving crew marker by this frame's distance budget. It walks waypoint to
        /// waypoint and can pass several short waypoints in one frame. When the last target is
        /// reached it calls CompleteCrewMovement.
        /// </summary>
        void TryMoveCrewIndicator(RepairCrewUi crew)
        {
            if (crew == null || string.IsNullOrEmpty(crew.crewId)) return;
            if (!_crewStates.TryGetValue(crew.crewId, out var state)) return;

            bool isTravelingToAssignment = state.Status == RepairCrewStatus.InTransit;
            bool isReturningToIdle = state.Status == RepairCrewStatus.Idle && state.IsReturningToIdle;
            if (!isTravelingToAssignment && !isReturningToIdle) return;
            if (!TryGetIndicatorLayout(crew.mapIndicator, out var currentLayout)) return;

            // For example, speed 1 at 60 frames per second gives a budget of about 0.0167
            // normalized units per frame.
            float moveDistance = Mathf.Max(0f, crewMoveSpeed) * Time.deltaTime;
            // Caps the loop at one pass per waypoint plus one, so a frame cannot loop without end
            // even when waypoints are very close together.
            int safetyCounter = Mathf.Max(1, state.RouteWaypoints.Count + 1);
            while (safetyCounter-- > 0)
            {
                // A missing target means the route was lost or never built. The route is rebuilt
                // once from the current position, and the marker waits a frame if a target still
                // cannot be found.
                if (!TryGetMovementTargetLayout(crew, state, currentLayout, isTravelingToAssignment, out var targetLayout))
                {
                    RefreshCrewRoute(crew.crewId, state);
                    if (!TryGetMovementTargetLayout(crew, state, currentLayout, isTravelingToAssignment, out targetLayout))
                        return;
                }

                float distanceToTarget = Vector2.Distance(currentLayout, targetLayout);
                // Already on the target: the marker moves to the next waypoint without spending
                // any budget.
                if (distanceToTarget <= 0.000001f)
                {
                    currentLayout = targetLayout;
                    SetIndicatorLayout(crew.mapIndicator, currentLayout);

                    if (TryAdvanceCrewRoute(state))
                        continue;

                    CompleteCrewMovement(state, currentLayout, crew.crewId, isTravelingToAssignment);
                    return;
                }

                if (moveDistance <= 0f)
                    return;

                // The budget ends short of the target: the marker moves partway and the frame
                // ends.
                if (moveDistance < distanceToTarget)
                {
                    currentLayout = Vector2.MoveTowards(currentLayout, targetLayout, moveDistance);
                    SetIndicatorLayout(crew.mapIndicator, currentLayout);
                    return;
                }

                // The budget reaches the target: leftover distance carries on to the next
                // waypoint. For example, a budget of 0.016 against 0.010 left gives 0.006 for the
                // next leg.
                currentLayout = targetLayout;
                moveDistance = Mathf.Max(0f, moveDistance - distanceToTarget);
                SetIndicatorLayout(crew.mapIndicator, currentLayout);

                if (TryAdvanceCrewRoute(state))
                    continue;

                CompleteCrewMovement(state, currentLayout, crew.crewId, isTravelingToAssignment);
                return;
            }
        }

        /// <summary>
        /// Starts the walk back to the idle point after an assignment is cleared. A crew already
        /// returning keeps its route. When the marker or idle point cannot be found, all movement
        /// state is cleared and the crew is snapped later.
        /// </summary>
        void BeginReturnToIdle(string crewId, RepairCrewClientState state)
        {
            if (state == null) return;
            state.IsArrivalStatusPending = false;
            ClearParkedIndicatorLayout(state);
            if (state.IsReturningToIdle) return;

            if (!TryGetCrewUi(crewId, out var crew))
            {
                ResetCrewTransitState(state);
                return;
            }

            if (!TryGetIndicatorLayout(crew.mapIndicator, out var currentLayout))
            {
                ResetCrewTransitState(state);
                return;
            }

            if (!TryGetCrewIdleLayout(crew, out var idleLayout))
            {
                ResetCrewTransitState(state);
                return;
            }

            // Within arrivalThreshold of the idle point, the crew parks there at once with no
            // route. For example, a threshold of 0.07 compares squared distance against 0.0049.
            float threshold = Mathf.Max(0f, arrivalThreshold);
            if ((idleLayout - currentLayout).sqrMagnitude <= threshold * threshold)
            {
                state.IsReturningToIdle = false;
                state.HasResolvedDestinationLayout = true;
                state.ResolvedDestinationLayout = idleLayout;
                SetParkedIndicatorLayout(state, idleLayout);
                ClearCrewRoute(state);
                return;
            }

            state.IsReturningToIdle = true;
            RefreshCrewRoute(crewId, state);
        }

        /// <summary>
        /// Ends a leg at the marker's position, which becomes both the parked and the resolved
        /// layout. For a return trip this only clears IsReturningToIdle; for an assignment it
        /// reports arrival.
        /// </summary>
        void CompleteCrewMovement(RepairCrewClientState state, Vector2 currentLayout, string crewId, bool isTravelingToAssignment)
        {
            if (state == null) return;

            ClearCrewRoute(state);
            state.HasResolvedDestinationLayout = true;
            state.ResolvedDestinationLayout = currentLayout;
            if (isTravelingToAssignment)
            {
                SetParkedIndicatorLayout(state, currentLayout);
                if (state.IsArrivalStatusPending)
                    return;

                // Arrival is sent once. The flag drops this crew out of active movement until the
                // server's Repairing status comes back through OnCrewStatusChanged, which clears
                // the flag.
                state.IsArrivalStatusPending = true;
                RefreshActiveCrewMovement();
                DispatchCrewArrived(crewId);
                return;
            }

            state.IsReturningToIdle = false;
            SetParkedIndicatorLayout(state, currentLayout);
            RefreshActiveCrewMovement();
        }

        /// <summary>
        /// Status must be Idle before BeginReturnToIdle, because RefreshCrewRoute builds a return
        /// route only for Idle crews with IsReturningToIdle set.
        /// </summary>
        void SetCrewIdleClientState(string crewId, RepairCrewClientState state)
        {
            state.Status = RepairCrewStatus.Idle;
            BeginReturnToIdle(crewId, state);
            ResetHelpRequestState(state);
        }

        /// <summary>
        /// Wipes every trace of the previous trip, so the new route starts from wherever the marker
        /// stands when RefreshCrewRoute runs next.
        /// </summary>
        static void SetCrewInTransitClientState(RepairCrewClientState state)
        {
            ResetCrewTransitState(state);
            state.Status = RepairCrewStatus.InTransit;
        }

        /// <summary>
        /// Status is not set here; the caller has already written it. Only the movement flags and
        /// route are cleared, so the parked layout from arrival stays in place.
        /// </summary>
        static void SetCrewRepairingClientState(RepairCrewClientState state)
        {
            state.IsArrivalStatusPending = false;
            state.IsReturningToIdle = false;
            ClearCrewRoute(state);
        }

        /// <summary>
        /// Returns the layout a crew at rest should show: the parked point, then the resolved
        /// destination for repairers, then the configured point. Moving crews (in transit, or idle
        /// while returning) get false, so only the movement loop places them.
        /// </summary>
        bool TryGetDisplayedIndicatorLayout(RepairCrewUi crew, RepairCrewClientState state, out Vector2 layout)
        {
            layout = default;

            switch (state.Status)
            {
                case RepairCrewStatus.Idle:
                    if (state.IsReturningToIdle) return false;

                    if (state.HasParkedIndicatorLayout)
                    {
                        layout = state.ParkedIndicatorLayout;
                        return true;
                    }

                    return TryGetCrewIdleLayout(crew, out layout);
                case RepairCrewStatus.Repairing:
                    if (state.HasParkedIndicatorLayout)
                    {
                        layout = state.ParkedIndicatorLayout;
                        return true;
                    }

                    if (state.HasResolvedDestinationLayout)
                    {
                        layout = state.ResolvedDestinationLayout;
                        return true;
                    }

                    return TryGetAssignmentLayout(state.Assignment, out layout);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A route waypoint comes first. With no route, the endpoint itself is the target. When
        /// heading to an assignment, the final target is pulled back by arrivalThreshold so the
        /// marker stops beside the system marker.
        /// </summary>
        bool TryGetMovementTargetLayout(RepairCrewUi crew, RepairCrewClientState state, Vector2 currentLayout, bool isTravelingToAssignment, out Vector2 targetLayout)
        {
            if (TryGetCurrentRouteWaypoint(state, out targetLayout))
            {
                if (isTravelingToAssignment && IsFinalRouteWaypoint(state))
                    targetLayout = GetAssignmentArrivalStandoffLayout(currentLayout, targetLayout);
                return true;
            }

            if (!TryGetMovementEndpointLayout(crew, state, isTravelingToAssignment, out targetLayout))
                return false;

            if (isTravelingToAssignment)
                targetLayout = GetAssignmentArrivalStandoffLayout(currentLayout, targetLayout);
            return true;
        }

        bool IsFinalRouteWaypoint(RepairCrewClientState state)
        {
            if (state == null || state.RouteWaypoints.Count == 0) return false;
            return state.RouteWaypointIndex >= state.RouteWaypoints.Count - 1;
        }

        /// <summary>
        /// Returns the point arrivalThreshold short of the destination along the line from the
        /// current position. For example, current (0,0), destination (0.5,0) and threshold 0.07
        /// give (0.43,0). When the marker is already on the destination, it stays where it is.
        /// </summary>
        Vector2 GetAssignmentArrivalStandoffLayout(Vector2 currentLayout, Vector2 destinationLayout)
        {
            float arrivalDistance = Mathf.Max(0f, arrivalThreshold);
            if (arrivalDistance <= 0f) return destinationLayout;

            Vector2 arrivalOffset = destinationLayout - currentLayout;
            float arrivalOffsetMagnitude = arrivalOffset.magnitude;
            if (arrivalOffsetMagnitude <= 0.000001f) return currentLayout;
            return destinationLayout - (arrivalOffset / arrivalOffsetMagnitude) * arrivalDistance;
        }

        bool TryGetCurrentRouteWaypoint(RepairCrewClientState state, out Vector2 targetLayout)
        {
            targetLayout = default;
            if (state == null) return false;
            if (state.RouteWaypointIndex < 0 || state.RouteWaypointIndex >= state.RouteWaypoints.Count) return false;

            targetLayout = state.RouteWaypoints[state.RouteWaypointIndex];
            return true;
        }

        /// <summary>
        /// Moves to the next waypoint. Returns false once the index has passed the last waypoint,
        /// or when the route was empty, which tells the caller the trip is over.
        /// </summary>
        bool TryAdvanceCrewRoute(RepairCrewClientState state)
        {
            if (state == null) return false;
            if (state.RouteWaypointIndex >= state.RouteWaypoints.Count) return false;

            state.RouteWaypointIndex++;
            return state.RouteWaypointIndex < state.RouteWaypoints.Count;
        }

        static void SetParkedIndicatorLayout(RepairCrewClientState state, Vector2 layout)
        {
            state.HasParkedIndicatorLayout = true;
            state.ParkedIndicatorLayout = layout;
        }

        static void ClearParkedIndicatorLayout(RepairCrewClientState state)
        {
            state.HasParkedIndicatorLayout = false;
            state.ParkedIndicatorLayout = default;
        }

        static void ClearCrewRoute(RepairCrewClientState state)
        {
            if (state == null) return;
            state.RouteWaypoints.Clear();
            state.RouteWaypointIndex = 0;
        }

        /// <summary>
        /// Clears flags, parked and resolved layouts, and the route, but leaves Status, Assignment
        /// and help fields untouched.
        /// </summary>
        static void ResetCrewTransitState(RepairCrewClientState state)
        {
            if (state == null) return;
            state.IsArrivalStatusPending = false;
            state.IsReturningToIdle = false;
            state.HasResolvedDestinationLayout = false;
            state.ResolvedDestinationLayout = default;
            ClearParkedIndicatorLayout(state);
            ClearCrewRoute(state);
        }

        /// <summary>
        /// Stops at the first active crew. When none are active, the flag stays false and Update
        /// does nothing.
        /// </summary>
        void RefreshActiveCrewMovement()
        {
            _hasActiveCrewMovement = false;

            foreach (RepairCrewClientState state in _crewStates.Values)
            {
                if (!IsCrewMovementActive(state))
                    continue;

                _hasActiveCrewMovement = true;
                return;
            }
        }

        /// <summary>
        /// An in-transit crew whose arrival has been reported is waiting for the server, not
        /// moving.
        /// </summary>
        static bool IsCrewMovementActive(RepairCrewClientState state)
        {
            if (state == null) return false;
            if (state.Status == RepairCrewStatus.InTransit)
                return !state.IsArrivalStatusPending;

            return state.Status == RepairCrewStatus.Idle && state.IsReturningToIdle;
        }

        /// <summary>
        /// A point configured in settings wins over the system marker's own layout. An empty
        /// assignment never resolves.
        /// </summary>
        bool TryGetAssignmentLayout(string assignment, out Vector2 layout)
        {
            layout = default;
            if (string.IsNullOrEmpty(assignment)) return false;

            if (_settings != null && _settings.TryGetRepairSystemPoint(assignment, out layout))
                return true;

            if (!systems.TryGetValue(assignment, out var repairSystem)) return false;

            return TryGetIndicatorLayout(repairSystem.mapIndicator, out layout);
        }

        static bool TryGetIndicatorLayout(ImageRelativePositioner indicator, out Vector2 layout)
        {
            layout = default;
            if (indicator == null) return false;

            layout = indicator.normalizedLayout;
            return true;
        }

        static void SetIndicatorLayout(ImageRelativePositioner indicator, Vector2 layout)
        {
            if (indicator == null) return;

            indicator.normalizedLayout = layout;
            indicator.UpdateLayout();
        }

        /// <summary>
        /// An in-transit crew keeps its resolved destination once found, so the endpoint stays
        /// fixed for the rest of the trip. A returning crew always heads to its idle layout.
        /// </summary>
        bool TryGetMovementEndpointLayout(RepairCrewUi crew, RepairCrewClientState state, bool isTravelingToAssignment, out Vector2 targetLayout)
        {
            if (isTravelingToAssignment)
            {
                if (state != null && state.HasResolvedDestinationLayout)
                {
                    targetLayout = state.ResolvedDestinationLayout;
                    return true;
                }

                return TryGetAssignmentLayout(state?.Assignment, out targetLayout);
            }

            return TryGetCrewIdleLayout(crew, out targetLayout);
        }

        /// <summary>
        /// Reports arrival as a JSON payload with CrewId and Status "Repairing". Nothing is sent if
        /// serialization gives an empty string.
        /// </summary>
        void DispatchCrewArrived(string crewId)
        {
            string payload = JsonHelper.SerializeObject(new { CrewId = crewId, Status = RepairCrewStatus.Repairing.ToString() });
            if (string.IsNullOrEmpty(payload)) return;

            Signals.Get<SetRepairCrewStatusCommandSignal>().Dispatch(assignedShip.Id, payload);
        }

        void ApplyNavigationSettings()
        {
            ApplyConfiguredCrewIdlePoints();
            ApplyConfiguredSystemPoints();
            RefreshAllCrewRoutesAndIndicators();
        }

        void FetchWalkabilityMap()
        {
            Signals.Get<RequestRepairWalkabilityMaskCommandSignal>()
                .Dispatch(assignedShip.Id, null);
        }

        /// <summary>
        /// Every new mask replaces the grid. If no walkable cell is sampled or the sprite has no
        /// texture, the grid stays null and routes become straight lines. All routes are then
        /// rebuilt against the new grid.
        /// </summary>
        void OnWalkabilityMaskChanged(int targetObjectId, Sprite value)
        {
            if (assignedShip.Id != targetObjectId) return;
            if (value == null) return;

            walkabilityMask = value;
            ClearWalkabilityGrid();

            if (WalkabilityGrid.TryCreate(walkabilityMask, _settings, out WalkabilityGrid grid))
                _walkabilityGrid = grid;
            else
            {
                Debug.LogWarning("[RepairsUi] Failed to build walkability grid from mask. Falling back to direct movement.");
                ClearWalkabilityGrid();
            }
            RefreshAllCrewRoutesAndIndicators();
        }

        /// <summary>
        /// Pushes each configured crew point onto its crew's stored idle position. Crews without a
        /// configured point keep their current one.
        /// </summary>
        void ApplyConfiguredCrewIdlePoints()
        {
            if (_settings == null) return;

            foreach (RepairCrewUi crew in repairCrews)
            {
                if (crew == null || string.IsNullOrEmpty(crew.crewId)) continue;
                if (!_settings.TryGetRepairCrewPoint(crew.crewId, out var configuredLayout)) continue;

                crew.SetIdleRelativePosition(configuredLayout);
            }
        }

        /// <summary>
        /// Moves each system's marker to its configured point, so drawn markers and computed
        /// destinations agree.
        /// </summary>
        void ApplyConfiguredSystemPoints()
        {
            if (_settings == null) return;

            foreach (KeyValuePair<string, RepairSystem> entry in systems)
            {
                RepairSystem repairSystem = entry.Value;
                if (repairSystem == null || string.IsNullOrEmpty(entry.Key)) continue;
                if (!_settings.TryGetRepairSystemPoint(entry.Key, out var configuredLayout)) continue;

                SetIndicatorLayout(repairSystem.mapIndicator, configuredLayout);
            }
        }

        void ClearWalkabilityGrid()
        {
            _walkabilityGrid = null;
        }

        /// <summary>
        /// Rebuilds the route for every crew with a state and re-snaps resting markers. Called
        /// after a new map, a new mask or new settings, because normalized points may now resolve
        /// differently.
        /// </summary>
        void RefreshAllCrewRoutesAndIndicators()
        {
            foreach (RepairCrewUi crew in repairCrews)
            {
                if (crew == null || string.IsNullOrEmpty(crew.crewId)) continue;

                if (_crewStates.TryGetValue(crew.crewId, out var state))
                    RefreshCrewRoute(crew.crewId, state);

                UpdateCrewIndicatorForState(crew.crewId);
            }

            RefreshActiveCrewMovement();
        }

        /// <summary>
        /// Resting crews get no route. Only their resolved destination is refreshed: the assignment
        /// point for repairers, the idle point otherwise. Moving crews get a new route from the
        /// marker's current position.
        /// </summary>
        void RefreshCrewRoute(string crewId, RepairCrewClientState state)
        {
            if (state == null) return;
            if (!TryGetCrewUi(crewId, out var crew)) return;

            bool isTravelingToAssignment = state.Status == RepairCrewStatus.InTransit;
            bool isReturningToIdle = state.Status == RepairCrewStatus.Idle && state.IsReturningToIdle;
            if (!isTravelingToAssignment && !isReturningToIdle)
            {
                ClearCrewRoute(state);
                if (state.Status == RepairCrewStatus.Repairing)
                {
                    if (TryGetAssignmentLayout(state.Assignment, out var repairingLayout))
                    {
                        state.HasResolvedDestinationLayout = true;
                        state.ResolvedDestinationLayout = repairingLayout;
                    }
                }
                else if (TryGetCrewIdleLayout(crew, out var idleLayout))
                {
                    state.HasResolvedDestinationLayout = true;
                    state.ResolvedDestinationLayout = idleLayout;
                }

                return;
            }
            if (!TryGetCurrentCrewLayout(crew, state, out var startLayout)) return;
            if (!TryGetMovementEndpointLayout(crew, state, isTravelingToAssignment, out var destinationLayout)) return;

            BuildMovementRoute(state, startLayout, destinationLayout);
        }

        /// <summary>
        /// Start and end are clamped to 0..1 first. With a grid path, the waypoints follow the path
        /// and the resolved destination becomes its last point, which can differ from the requested
        /// one after snapping to walkable cells. Otherwise there is a single straight waypoint, or
        /// none when start and end coincide.
        /// </summary>
        void BuildMovementRoute(RepairCrewClientState state, Vector2 startLayout, Vector2 destinationLayout)
        {
            if (state == null) return;

            Vector2 clampedStart = ClampNormalizedLayout(startLayout);
            Vector2 clampedDestination = ClampNormalizedLayout(destinationLayout);

            state.HasResolvedDestinationLayout = true;
            state.ResolvedDestinationLayout = clampedDestination;
            state.RouteWaypoints.Clear();
            state.RouteWaypointIndex = 0;

            if (_walkabilityGrid != null && _settings != null && _walkabilityGrid.TryBuildPath(clampedStart, clampedDestination, _settings, out List<Vector2> path))
            {
                state.RouteWaypoints.AddRange(ConvertPathToWaypoints(path, clampedStart));
                if (path.Count > 0)
                    state.ResolvedDestinationLayout = path[^1];
                return;
            }

            if (!ApproximatelyLayout(clampedStart, clampedDestination))
                state.RouteWaypoints.Add(clampedDestination);
        }

        /// <summary>
        /// The search path begins at the start point, so a first point equal to the start is
        /// dropped, as are consecutive near-duplicates. The rest is clamped to 0..1.
        /// </summary>
        static List<Vector2> ConvertPathToWaypoints(IReadOnlyList<Vector2> path, Vector2 startLayout)
        {
            List<Vector2> waypoints = new();
            if (path == null || path.Count == 0) return waypoints;

            for (int i = 0; i < path.Count; i++)
            {
                Vector2 waypoint = ClampNormalizedLayout(path[i]);
                if (waypoints.Count == 0)
                {
                    if (!ApproximatelyLayout(waypoint, startLayout))
                        waypoints.Add(waypoint);
                    continue;
                }

                if (ApproximatelyLayout(waypoint, waypoints[^1])) continue;
                waypoints.Add(waypoint);
            }

            return waypoints;
        }

        /// <summary>
        /// The order is the configured crew point, then the stored idle position, then wherever the
        /// marker stands now.
        /// </summary>
        bool TryGetCrewIdleLayout(RepairCrewUi crew, out Vector2 layout)
        {
            layout = default;
            if (crew == null) return false;

            if (_settings != null &&
                !string.IsNullOrEmpty(crew.crewId) &&
                _settings.TryGetRepairCrewPoint(crew.crewId, out layout))
                return true;

            if (crew.hasIdleRelativePosition)
            {
                layout = crew.idleRelativePosition;
                return true;
            }

            return TryGetIndicatorLayout(crew.mapIndicator, out layout);
        }

        /// <summary>
        /// The live marker position comes first. The stored layouts only apply when the crew has no
        /// marker.
        /// </summary>
        bool TryGetCurrentCrewLayout(RepairCrewUi crew, RepairCrewClientState state, out Vector2 layout)
        {
            layout = default;
            if (crew != null && TryGetIndicatorLayout(crew.mapIndicator, out layout))
                return true;

            if (state != null && state.HasParkedIndicatorLayout)
            {
                layout = state.ParkedIndicatorLayout;
                return true;
            }

            if (state != null && state.HasResolvedDestinationLayout)
            {
                layout = state.ResolvedDestinationLayout;
                return true;
            }

            return TryGetCrewIdleLayout(crew, out layout);
        }

        /// <summary>
        /// Squared tolerance 0.000001 means points within 0.001 normalized units count as equal.
        /// </summary>
        static bool ApproximatelyLayout(Vector2 a, Vector2 b)
        {
            return (a - b).sqrMagnitude <= 0.000001f;
        }

        static Vector2 ClampNormalizedLayout(Vector2 layout)
        {
            return new Vector2(Mathf.Clamp01(layout.x), Mathf.Clamp01(layout.y));
        }

        /// <summary>
        /// Creates a state and a UI mapping for every crew before any signal can arrive, and places
        /// each marker at its idle point. The ship image stays hidden until its sprite arrives.
        /// </summary>
        void Awake()
        {
            assignedShip.OnIdSet += OnIdAssigned;
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener(OnSystemHealthPercentChanged);
            Signals.Get<RepairCrewNameChangedSignal>().AddListener(OnCrewNameChanged);
            Signals.Get<RepairCrewSpriteChangedSignal>().AddListener(OnCrewSpriteChanged);
            Signals.Get<RepairShipSpriteChangedSignal>().AddListener(OnShipSpriteChanged);
            Signals.Get<RepairWalkabilityMaskChangedSignal>().AddListener(OnWalkabilityMaskChanged);
            Signals.Get<RepairCrewAssignmentChangedSignal>().AddListener(OnCrewAssignmentChanged);
            Signals.Get<RepairCrewStatusChangedSignal>().AddListener(OnCrewStatusChanged);
            Signals.Get<RepairCrewHelpRequestedChangedSignal>().AddListener(OnCrewHelpRequestedChanged);
            Signals.Get<StealthLabelChangedSignal>().AddListener(OnStealthLabelChanged);
            Signals.Get<HasStealthChangedSignal>().AddListener(OnStealthInstalledChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().AddListener(OnHyperdriveLabelChanged);
            SubscribeToGizmoEvents();

            // The foreach variable is captured fresh on each pass, so each button reports its own
            // system id.
            foreach (RepairSystem system in systems.Values)
                system.buttonUi.Button.onClick.AddListener(() => OnSystemSelected(system.id));

            foreach (RepairCrewUi crew in repairCrews)
            {
                _crewStates[crew.crewId] = new RepairCrewClientState();
                _crewUiById[crew.crewId] = crew;
                CaptureIdleRelativePosition(crew);
                SetIndicatorLayout(crew.mapIndicator, crew.idleRelativePosition);
                crew.assignButton.Button.onClick.AddListener(() => AssignCrew(crew.crewId));
                crew.statusContainer.SetActive(true);
                crew.request.SetText(string.Empty);
                crew.verb.SetText(string.Empty);
                crew.awaitingOrders.SetActive(true);
                crew.location.SetText(string.Empty);
            }

            shipShowEffect.Hide(true);
        }

        void OnDestroy()
        {
            assignedShip.OnIdSet -= OnIdAssigned;
            Signals.Get<SystemHealthPercentChangedSignal>().RemoveListener(OnSystemHealthPercentChanged);
            Signals.Get<RepairCrewNameChangedSignal>().RemoveListener(OnCrewNameChanged);
            Signals.Get<RepairCrewSpriteChangedSignal>().RemoveListener(OnCrewSpriteChanged);
            Signals.Get<RepairShipSpriteChangedSignal>().RemoveListener(OnShipSpriteChanged);
            Signals.Get<RepairWalkabilityMaskChangedSignal>().RemoveListener(OnWalkabilityMaskChanged);
            Signals.Get<RepairCrewAssignmentChangedSignal>().RemoveListener(OnCrewAssignmentChanged);
            Signals.Get<RepairCrewStatusChangedSignal>().RemoveListener(OnCrewStatusChanged);
            Signals.Get<RepairCrewHelpRequestedChangedSignal>().RemoveListener(OnCrewHelpRequestedChanged);
            Signals.Get<StealthLabelChangedSignal>().RemoveListener(OnStealthLabelChanged);
            Signals.Get<HasStealthChangedSignal>().RemoveListener(OnStealthInstalledChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().RemoveListener(OnHyperdriveLabelChanged);
            UnsubscribeFromGizmoEvents();

            foreach (RepairSystem system in systems.Values)
                system.buttonUi.Button.onClick.RemoveAllListeners();

            foreach (RepairCrewUi crew in repairCrews)
                crew.assignButton.Button.onClick.RemoveAllListeners();

            _crewUiById.Clear();
        }

        /// <summary>
        /// A null argument falls back to default settings. Validate runs before any configured
        /// point is read, and gizmo labels are filled last.
        /// </summary>
        public void Init(RepairsModuleSettings settings)
        {
            _settings = settings ?? new RepairsModuleSettings();
            _settings.Validate();
            ApplyNavigationSettings();
            PopulateGizmos();
        }

        /// <summary>
        /// Does nothing unless RefreshActiveCrewMovement found a moving crew, so idle stations cost
        /// no per-frame work.
        /// </summary>
        void Update()
        {
            if (!_hasActiveCrewMovement) return;

            UpdateCrewIndicatorMovements();
        }

        /// <summary>
        /// These requests need the ship id, so they wait for it to be set. Each answer returns
        /// through the matching listener added in Awake.
        /// </summary>
        void OnIdAssigned(int assignedShipId)
        {
            FetchCrewSprite();
            FetchGizmoButtonSprite();
            FetchShipImage();
            FetchWalkabilityMap();
        }

        void FetchCrewSprite()
        {
            Signals.Get<RequestRepairCrewSpriteCommandSignal>()
                .Dispatch(assignedShip.Id, null);
        }

        void FetchShipImage()
        {
            Signals.Get<RequestRepairShipSpriteCommandSignal>()
                .Dispatch(assignedShip.Id, null);
        }

        void OnCrewNameChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) return;

            crewName = value;
            // For example, crew name "engineers" gives the label "ASSIGN\nENGINEERS:".
            assignCrewLabel.SetText($"ASSIGN\n{crewName.ToUpper()}:");
        }

        void OnCrewSpriteChanged(int targetObjectId, Sprite value)
        {
            if (assignedShip.Id != targetObjectId) return;
            if (value == null) return;

            crewSprite = value;
            foreach (Image crewIcon in crewIcons)
            {
                crewIcon.sprite = crewSprite;
            }
        }

        /// <summary>
        /// Showing the ship also refreshes routes and markers, since the map is now visible.
        /// </summary>
        void OnShipSpriteChanged(int targetObjectId, Sprite value)
        {
            if (assignedShip.Id != targetObjectId) return;
            if (value == null) return;

            shipSprite = value;
            shipImage.sprite = shipSprite;
            shipShowEffect.Show(false);
            RefreshAllCrewRoutesAndIndicators();
        }

        /// <summary>
        /// An empty assignment sends the crew home; any other value starts a new trip toward that
        /// system. The route is then rebuilt, the Update gate recomputed, the marker snapped if
        /// resting, and the labels redrawn.
        /// </summary>
        void OnCrewAssignmentChanged(int targetObjectId, string crewId, string assignment)
        {
            if (assignedShip.Id != targetObjectId) return;
            if (string.IsNullOrEmpty(crewId)) return;

            RepairCrewClientState state = GetOrCreateCrewState(crewId);
            state.Assignment = assignment;

            if (string.IsNullOrEmpty(assignment))
                SetCrewIdleClientState(crewId, state);
            else
                SetCrewInTransitClientState(state);

            RefreshCrewRoute(crewId, state);
            RefreshActiveCrewMovement();
            UpdateCrewIndicatorForState(crewId);

            RefreshCrewUi(crewId);
        }

        void OnCrewStatusChanged(int targetObjectId, string crewId, string status)
        {
            if (assignedShip.Id != targetObjectId) return;
            if (string.IsNullOrEmpty(crewId)) return;

            RepairCrewClientState state = GetOrCreateCrewState(crewId);
            // A string that is unparsable, or numeric but outside the enum, becomes Idle. The
            // parse ignores case.
            if (!Enum.TryParse<RepairCrewStatus>(status, true, out var parsedStatus) ||
                !Enum.IsDefined(typeof(RepairCrewStatus), parsedStatus))
            {
                parsedStatus = RepairCrewStatus.Idle;
            }

            state.Status = parsedStatus;
            switch (parsedStatus)
            {
                case RepairCrewStatus.Idle:
                    SetCrewIdleClientState(crewId, state);
                    break;
                case RepairCrewStatus.InTransit:
                    SetCrewInTransitClientState(state);
                    break;
                // Any status other than Idle and InTransit takes the repairing path, which keeps
                // the parked arrival position.
                default:
                    SetCrewRepairingClientState(state);
                    break;
            }

            RefreshCrewRoute(crewId, state);
            RefreshActiveCrewMovement();
            UpdateCrewIndicatorForState(crewId);

            RefreshCrewUi(crewId);
            TryFulfillMatchingHelpRequestsForCurrentGizmoStates();
        }

        void OnCrewHelpRequestedChanged(int targetObjectId, string crewId, bool isHelpRequested)
        {
            if (assignedShip.Id != targetObjectId) return;
            
            if (string.IsNullOrEmpty(crewId)) return;

            RepairCrewClientState state = GetOrCreateCrewState(crewId);
            state.IsHelpRequested = isHelpRequested;
            // A new request is chosen at once, and the station's tab is flagged for attention.
            // Withdrawn help clears the target and any pending fulfillment.
            if (isHelpRequested)
            {
                EnsureHelpRequestInitialized(state);
                Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>()
                   .Dispatch(moduleCanvasUi.ModuleIndex);
            }
            else
            {
                ResetHelpRequestState(state);
            }

            RefreshCrewUi(crewId);
            TryFulfillMatchingHelpRequestsForCurrentGizmoStates();
        }

        void OnSystemHealthPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id) return;
            // Health updates for systems not in the dictionary are ignored.
            if (!systems.TryGetValue(systemKey, out var repairSystem)) return;

            repairSystem.SetPercent(value);
            RefreshUi();
        }

        void OnStealthInstalledChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId) return;

            systems[StealthSystemId].SetInstalled(value);
            // Uninstalling stealth while it is selected clears the selection, which hides the
            // details panel.
            if (_selectedSystemId == StealthSystemId && !value)
                OnSystemSelected(null);

            RefreshUi();
        }

        void OnStealthLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) return;

            systems[StealthSystemId].displayName = value.ToUpper();
            systems[StealthSystemId].buttonUi.SetLabel(value);
            RefreshUi();
        }

        void OnHyperdriveLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) return;

            systems[HyperdriveSystemId].displayName = value.ToUpper();
            systems[HyperdriveSystemId].buttonUi.SetLabel(value);
            RefreshUi();
        }

        void OnSystemSelected(string systemId)
        {
            _selectedSystemId = systemId;
            selectedSystemContainer.SetActive(!string.IsNullOrEmpty(_selectedSystemId));
            RefreshUi();
        }

        /// <summary>
        /// With a selection, the id must be a key of systems. The panel shows its display name and
        /// health percent.
        /// </summary>
        void RefreshUi()
        {
            if (string.IsNullOrEmpty(_selectedSystemId))
            {
                selectedSystemContainer.SetActive(false);
                return;
            }

            RepairSystem system = systems[_selectedSystemId];
            selectedSystemContainer.SetActive(true);
            selectedSystemLabel.SetText(system.displayName.ToUpper());
            selectedSystemSlider.value = system.Percent;
        }

        /// <summary>
        /// Needs both a crew and a selected system. Local crew state changes only when the
        /// resulting assignment signal comes back.
        /// </summary>
        void AssignCrew(string crewId)
        {
            if (string.IsNullOrEmpty(crewId)) return;
            if (string.IsNullOrEmpty(_selectedSystemId)) return;

            Cue.CreateAndExecute("Repairs.AssignRepairCrew", new { system = _selectedSystemId, crewId }, assignedShip.Id);
        }

        /// <summary>
        /// Lets signals create state for crew ids that have no map entry; those states never get a
        /// marker or labels.
        /// </summary>
        RepairCrewClientState GetOrCreateCrewState(string crewId)
        {
            if (_crewStates.TryGetValue(crewId, out RepairCrewClientState state))
                return state;

            state = new RepairCrewClientState();
            _crewStates[crewId] = state;
            return state;
        }

        /// <summary>
        /// A crew that wants help but lost its target gets one here before the text is drawn. In
        /// transit and repairing show the verb and system; other statuses show the awaiting-orders
        /// element.
        /// </summary>
        void RefreshCrewUi(string crewId)
        {
            if (!_crewStates.TryGetValue(crewId, out RepairCrewClientState state)) return;
            if (!TryGetCrewUi(crewId, out var crewUi)) return;
            if (state.IsHelpRequested)
            {
                EnsureHelpRequestInitialized(state);
            }

            crewUi.statusContainer.SetActive(true);
            crewUi.request.SetText(GetRequestText(state));

            switch (state.Status)
            {
                case RepairCrewStatus.InTransit:
                    crewUi.verb.SetText(TransitLabel);
                    crewUi.location.SetText(GetAssignmentDisplayName(state.Assignment));
                    crewUi.awaitingOrders.SetActive(false);
                    break;
                case RepairCrewStatus.Repairing:
                    crewUi.verb.SetText(RepairingLabel);
                    crewUi.location.SetText(GetAssignmentDisplayName(state.Assignment));
                    crewUi.awaitingOrders.SetActive(false);
                    break;
                default:
                    crewUi.verb.SetText(string.Empty);
                    crewUi.location.SetText(string.Empty);
                    crewUi.awaitingOrders.SetActive(true);
                    break;
            }
        }

        bool TryGetCrewUi(string crewId, out RepairCrewUi crewUi)
        {
            return _crewUiById.TryGetValue(crewId, out crewUi);
        }

        /// <summary>
        /// Prefers the system's display name; an unknown assignment shows its raw id, upper-cased.
        /// </summary>
        string GetAssignmentDisplayName(string assignment)
        {
            if (string.IsNullOrEmpty(assignment)) return string.Empty;
            if (systems.TryGetValue(assignment, out var repairSystem))
                return repairSystem.displayName.ToUpperInvariant();

            return assignment.ToUpperInvariant();
        }

        /// <summary>
        /// One target for a gizmo. SliderValue is read only for slider requests and SwitchValue
        /// only for switch requests.
        /// </summary>
        class RepairHelpRequest
        {
            public GizmoType GizmoType;
            public int SliderValue;
            public bool SwitchValue;
            public string DisplayText;
        }

        /// <summary>
        /// The client's view of one crew. Assignment and Status mirror the server, the movement
        /// fields drive the marker, and the help fields track the current gizmo target.
        /// RouteWaypointIndex points into RouteWaypoints and equals its count once the route is
        /// finished.
        /// </summary>
        class RepairCrewClientState
        {
            public string Assignment;
            public RepairCrewStatus Status;
            public bool IsArrivalStatusPending;
            public bool IsReturningToIdle;
            public bool HasParkedIndicatorLayout;
            public Vector2 ParkedIndicatorLayout;
            public bool IsHelpRequested;
            public bool IsHelpFulfillmentPending;
            public RepairHelpRequest HelpRequest;
            public int RouteWaypointIndex;
            public readonly List<Vector2> RouteWaypoints = new();
            public bool HasResolvedDestinationLayout;
            public Vector2 ResolvedDestinationLayout;
        }

        /// <summary>
        /// Inspector wiring for one crew's map marker and status row, plus its idle position in
        /// normalized map coordinates.
        /// </summary>
        [Serializable]
        class RepairCrewUi
        {
            public string crewId;
            public GameObject statusContainer;
            public HexButton assignButton;
            public TextMeshProUGUI verb;
            public TextMeshProUGUI location;
            public TextMeshProUGUI request;
            public GameObject awaitingOrders;
            public ImageRelativePositioner mapIndicator;
            public Vector2 idleRelativePosition;
            public bool hasIdleRelativePosition;

            public void SetIdleRelativePosition(Vector2 position)
            {
                idleRelativePosition = position;
                hasIdleRelativePosition = true;
            }
        }

        /// <summary>
        /// Inspector wiring for one repairable system. SetPercent and SetInstalled also push the
        /// value to the system's button.
        /// </summary>
        [Serializable]
        class RepairSystem
        {
            public string id;
            public string displayName;
            public SystemRepairButtonUi buttonUi;
            public ImageRelativePositioner mapIndicator;
            [SerializeField] float percent;
            [SerializeField] bool installed = true;

            public float Percent => percent;

            public void SetPercent(float value)
            {
                percent = value;
                buttonUi.SetPercent(value);
            }

            public void SetInstalled(bool value)
            {
                installed = value;
                buttonUi.SetInstalled(value);
            }
        }

        /// <summary>
        /// A boolean grid sampled from the walkability mask, on which A* runs between normalized
        /// points. Grid cells map onto the 0..1 map square with column x covering [x/columns,
        /// (x+1)/columns).
        /// </summary>
        private sealed class WalkabilityGrid
        {
            /// <summary>
            /// Eight-way moves: straight steps cost 1 and diagonals cost the square root of 2,
            /// matching the Euclidean heuristic.
            /// </summary>
            static readonly (int dx, int dy, float cost)[] NeighborOffsets =
            {
                (-1, -1, Mathf.Sqrt(2f)),
                (0, -1, 1f),
                (1, -1, Mathf.Sqrt(2f)),
                (-1, 0, 1f),
                (1, 0, 1f),
                (-1, 1, Mathf.Sqrt(2f)),
                (0, 1, 1f),
                (1, 1, Mathf.Sqrt(2f)),
            };

            readonly bool[,] _walkable;
            readonly int _columns;
            readonly int _rows;

            private WalkabilityGrid(bool[,] walkable)
            {
                _walkable = walkable;
                _columns = walkable.GetLength(0);
                _rows = walkable.GetLength(1);
            }

            public static bool TryCreate(Sprite sprite, RepairsModuleSettings settings, out WalkabilityGrid grid)
            {
                grid = null;
                if (sprite == null || sprite.texture == null || settings == null)
                    return false;

                Texture2D texture = sprite.texture;
                if (texture.width <= 0 || texture.height <= 0) return false;

                int maxDimension = Mathf.Max(texture.width, texture.height);
                if (maxDimension <= 0) return false;

                // The longer texture side maps to the configured resolution, and neither side
                // drops below 8. For example, a 1024x512 mask at resolution 64 gives scale 0.0625,
                // and so 64 columns by 32 rows.
                float scale = (float)settings.walkabilityGridResolution / maxDimension;
                int columns = Mathf.Max(8, Mathf.RoundToInt(texture.width * scale));
                int rows = Mathf.Max(8, Mathf.RoundToInt(texture.height * scale));
                bool[,] walkable = new bool[columns, rows];

                bool hasWalkableSample = false;
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < columns; x++)
                    {
                        Vector2 normalizedPoint = new(
                            (x + 0.5f) / columns,
                            (y + 0.5f) / rows);

                        walkable[x, y] = SampleMask(texture, normalizedPoint, settings.walkabilityThreshold);
                        hasWalkableSample |= walkable[x, y];
                    }
                }

                // A mask with no walkable cell gives no grid, so routes fall back to straight
                // lines.
                if (!hasWalkableSample) return false;

                // Padding shrinks the walkable area by one cell per iteration, keeping paths away
                // from walls. Padding is applied after the empty check, so heavy padding can still
                // leave no walkable cells.
                if (settings.walkabilityPaddingCells > 0)
                    InflateBlockedCells(walkable, settings.walkabilityPaddingCells);

                grid = new WalkabilityGrid(walkable);
                return true;
            }

            /// <summary>
            /// Both ends snap to their nearest walkable cells before the search, while the path
            /// itself still starts and ends at the exact points given.
            /// </summary>
            public bool TryBuildPath(Vector2 start, Vector2 end, RepairsModuleSettings settings, out List<Vector2> path)
            {
                path = null;

                if (!TryGetNearestWalkableCell(start, out Vector2Int startCell)) return false;
                if (!TryGetNearestWalkableCell(end, out Vector2Int endCell)) return false;
                if (!TrySolveAStar(startCell, endCell, out List<Vector2Int> cellPath)) return false;

                path = ConvertCellsToPath(cellPath, start, end, settings);
                return path != null && path.Count > 0;
            }

            /// <summary>
            /// The raw path is the start point, the cell centres and the end point. It is then
            /// shortened by line of sight, its corners are rounded, and it is clamped and freed of
            /// repeated points.
            /// </summary>
            List<Vector2> ConvertCellsToPath(
                List<Vector2Int> cellPath,
                Vector2 start,
                Vector2 end,
                RepairsModuleSettings settings)
            {
                List<Vector2> rawPath = new(cellPath.Count + 2);
                if (cellPath.Count == 0)
                {
                    rawPath.Add(start);
                    rawPath.Add(end);
                    return rawPath;
                }

                rawPath.Add(start);
                foreach (Vector2Int cell in cellPath)
                    rawPath.Add(CellToNormalized(cell));
                rawPath.Add(end);

                rawPath = SimplifyPath(rawPath, settings.pathSimplificationStep);
                rawPath = SmoothCorners(
                    rawPath,
                    settings.pathCornerSmoothingDistance,
                    settings.pathCornerSubdivisionCount,
                    settings.pathSimplificationStep);
                rawPath = RemoveDuplicatePoints(rawPath);

                return rawPath;
            }

            /// <summary>
            /// Greedy line of sight: from each anchor, the path jumps to the farthest later point
            /// whose straight segment stays walkable, trying points from the end backward. For
            /// example, [s, a, b, c, e] with s to e clear becomes [s, e].
            /// </summary>
            List<Vector2> SimplifyPath(IReadOnlyList<Vector2> path, float sampleStep)
            {
                if (path == null || path.Count <= 2)
                    return path != null ? new List<Vector2>(path) : new List<Vector2>();

                List<Vector2> simplified = new() { path[0] };
                int anchor = 0;

                while (anchor < path.Count - 1)
                {
                    int furthestVisible = anchor + 1;
                    for (int i = path.Count - 1; i > anchor + 1; i--)
                    {
                        if (!IsSegmentWalkable(path[anchor], path[i], sampleStep))
                            continue;

                        furthestVisible = i;
                        break;
                    }

                    simplified.Add(path[furthestVisible]);
                    anchor = furthestVisible;
                }

                return simplified;
            }

            /// <summary>
            /// Replaces each sharp interior corner with a quadratic curve from an entry point to an
            /// exit point on the two legs. The sharp corner is kept whenever a leg is degenerate,
            /// the turn is almost straight, or any part of the curve crosses a blocked cell.
            /// </summary>
            List<Vector2> SmoothCorners(IReadOnlyList<Vector2> path, float smoothingDistance, int subdivisions, float sampleStep)
            {
                if (path == null || path.Count <= 2 || smoothingDistance <= 0f || subdivisions < 0)
                    return path != null ? new List<Vector2>(path) : new List<Vector2>();

                List<Vector2> smoothed = new() { path[0] };
                for (int i = 1; i < path.Count - 1; i++)
                {
                    Vector2 previous = path[i - 1];
                    Vector2 corner = path[i];
                    Vector2 next = path[i + 1];

                    Vector2 previousDelta = corner - previous;
                    Vector2 nextDelta = next - corner;
                    if (previousDelta.sqrMagnitude <= 0.0000001f || nextDelta.sqrMagnitude <= 0.0000001f)
                    {
                        smoothed.Add(corner);
                        continue;
                    }

                    Vector2 previousDirection = previousDelta.normalized;
                    Vector2 nextDirection = nextDelta.normalized;
                    // A dot product of at least 0.999 means the turn is under about 2.6 degrees,
                    // so no curve is added.
                    if (Vector2.Dot(previousDirection, nextDirection) >= 0.999f)
                    {
                        smoothed.Add(corner);
                        continue;
                    }

                    // Each offset is capped at half its leg, so curves on adjacent corners cannot
                    // overlap. For example, distance 0.02 on a 0.03 leg gives 0.015.
                    float previousOffset = Mathf.Min(smoothingDistance, previousDelta.magnitude * 0.5f);
                    float nextOffset = Mathf.Min(smoothingDistance, nextDelta.magnitude * 0.5f);
                    if (previousOffset <= 0f || nextOffset <= 0f)
                    {
                        smoothed.Add(corner);
                        continue;
                    }

                    Vector2 enterPoint = corner - previousDirection * previousOffset;
                    Vector2 exitPoint = corner + nextDirection * nextOffset;

                    List<Vector2> curvePoints = new() { enterPoint };
                    bool walkableCurve = IsSegmentWalkable(smoothed[^1], enterPoint, sampleStep);
                    if (walkableCurve && subdivisions > 0)
                    {
                        for (int step = 1; step <= subdivisions; step++)
                        {
                            // Samples sit at equal steps strictly between the ends. For example, 3
                            // subdivisions give t = 0.25, 0.5 and 0.75.
                            float t = step / (subdivisions + 1f);
                            Vector2 curvePoint = EvaluateQuadraticBezier(enterPoint, corner, exitPoint, t);
                            if (!IsPointWalkable(curvePoint) || !IsSegmentWalkable(curvePoints[^1], curvePoint, sampleStep))
                            {
                                walkableCurve = false;
                                break;
                            }

                            curvePoints.Add(curvePoint);
                        }
                    }

                    if (walkableCurve)
                        walkableCurve = IsSegmentWalkable(curvePoints[^1], exitPoint, sampleStep);

                    if (!walkableCurve)
                    {
                        smoothed.Add(corner);
                        continue;
                    }

                    smoothed.AddRange(curvePoints);
                    smoothed.Add(exitPoint);
                }

                smoothed.Add(path[^1]);
                return smoothed;
            }

            /// <summary>
            /// Clamps every point to 0..1 and drops any point within 0.001 of the point kept before
            /// it.
            /// </summary>
            List<Vector2> RemoveDuplicatePoints(IReadOnlyList<Vector2> path)
            {
                List<Vector2> cleaned = new();
                if (path == null) return cleaned;

                for (int i = 0; i < path.Count; i++)
                {
                    Vector2 point = new(
                        Mathf.Clamp01(path[i].x),
                        Mathf.Clamp01(path[i].y));

                    if (cleaned.Count > 0 && (cleaned[^1] - point).sqrMagnitude <= 0.000001f)
                        continue;

                    cleaned.Add(point);
                }

                return cleaned;
            }

            /// <summary>
            /// Standard quadratic Bezier, with b as the control point. At t = 0 it returns a and at
            /// t = 1 it returns c.
            /// </summary>
            private static Vector2 EvaluateQuadraticBezier(Vector2 a, Vector2 b, Vector2 c, float t)
            {
                float oneMinusT = 1f - t;
                return (oneMinusT * oneMinusT * a) + (2f * oneMinusT * t * b) + (t * t * c);
            }

            /// <summary>
            /// An already walkable cell is returned as is. Otherwise square rings of growing radius
            /// are scanned, keeping the walkable candidate whose centre lies nearest the point. The
            /// search stops after the first ring that yields one.
            /// </summary>
            private bool TryGetNearestWalkableCell(Vector2 normalizedPoint, out Vector2Int cell)
            {
                cell = NormalizedToCell(normalizedPoint);
                if (IsWalkable(cell)) return true;

                float bestDistance = float.MaxValue;
                bool foundCell = false;
                int maxRing = Mathf.Max(_columns, _rows);

                for (int radius = 1; radius <= maxRing; radius++)
                {
                    for (int y = cell.y - radius; y <= cell.y + radius; y++)
                    {
                        for (int x = cell.x - radius; x <= cell.x + radius; x++)
                        {
                            if (x != cell.x - radius && x != cell.x + radius &&
                                y != cell.y - radius && y != cell.y + radius)
                                continue;

                            Vector2Int candidate = new(x, y);
                            if (!IsWalkable(candidate)) continue;

                            Vector2 candidatePoint = CellToNormalized(candidate);
                            float distance = (candidatePoint - normalizedPoint).sqrMagnitude;
                            if (distance >= bestDistance) continue;

                            bestDistance = distance;
                            cell = candidate;
                            foundCell = true;
                        }
                    }

                    if (foundCell) return true;
                }

                return false;
            }

            /// <summary>
            /// A* with a plain list as the open set. Each step scans the whole list for the lowest
            /// f score, and cells are identified by flat index. On success the path runs from the
            /// start cell to the end cell, both included, so equal start and end cells give a
            /// one-cell path.
            /// </summary>
            private bool TrySolveAStar(Vector2Int startCell, Vector2Int endCell, out List<Vector2Int> path)
            {
                path = null;

                int cellCount = _columns * _rows;
                List<int> openSet = new() { ToIndex(startCell) };
                bool[] closed = new bool[cellCount];
                float[] gScore = new float[cellCount];
                float[] fScore = new float[cellCount];
                int[] cameFrom = new int[cellCount];

                for (int i = 0; i < cellCount; i++)
                {
                    gScore[i] = float.PositiveInfinity;
                    fScore[i] = float.PositiveInfinity;
                    cameFrom[i] = -1;
                }

                int startIndex = ToIndex(startCell);
                int endIndex = ToIndex(endCell);
                gScore[startIndex] = 0f;
                fScore[startIndex] = Heuristic(startCell, endCell);

                while (openSet.Count > 0)
                {
                    // The goal is accepted when it is selected from the open set, not when it is
                    // first reached, so the path is a shortest one under this heuristic.
                    int currentIndex = GetLowestScoreIndex(openSet, fScore);
                    if (currentIndex == endIndex)
                    {
                        path = ReconstructPath(cameFrom, currentIndex);
                        return true;
                    }

                    openSet.Remove(currentIndex);
                    closed[currentIndex] = true;

                    Vector2Int current = FromIndex(currentIndex);
                    foreach (var neighborOffset in NeighborOffsets)
                    {
                        Vector2Int neighbor = new(current.x + neighborOffset.dx, current.y + neighborOffset.dy);
                        if (!IsWalkable(neighbor)) continue;
                        if (!CanTraverse(current, neighbor)) continue;

                        int neighborIndex = ToIndex(neighbor);
                        if (closed[neighborIndex]) continue;

                        float tentative = gScore[currentIndex] + neighborOffset.cost;
                        // Only a strictly cheaper route updates a neighbour. Ties keep the first
                        // parent found.
                        if (tentative >= gScore[neighborIndex]) continue;

                        cameFrom[neighborIndex] = currentIndex;
                        gScore[neighborIndex] = tentative;
                        fScore[neighborIndex] = tentative + Heuristic(neighbor, endCell);

                        if (!openSet.Contains(neighborIndex))
                            openSet.Add(neighborIndex);
                    }
                }

                return false;
            }

            /// <summary>
            /// On equal scores the earliest entry in the open set wins.
            /// </summary>
            private static int GetLowestScoreIndex(List<int> openSet, float[] fScore)
            {
                int bestIndex = openSet[0];
                float bestScore = fScore[bestIndex];

                for (int i = 1; i < openSet.Count; i++)
                {
                    int candidateIndex = openSet[i];
                    float candidateScore = fScore[candidateIndex];
                    if (candidateScore >= bestScore) continue;

                    bestIndex = candidateIndex;
                    bestScore = candidateScore;
                }

                return bestIndex;
            }

            /// <summary>
            /// Follows parent links back to the -1 mark that only the start cell keeps, then
            /// reverses the list into start-to-end order.
            /// </summary>
            private List<Vector2Int> ReconstructPath(int[] cameFrom, int currentIndex)
            {
                List<Vector2Int> path = new();

                while (currentIndex >= 0)
                {
                    path.Add(FromIndex(currentIndex));
                    currentIndex = cameFrom[currentIndex];
                }

                path.Reverse();
                return path;
            }

            private bool IsPointWalkable(Vector2 normalizedPoint)
            {
                Vector2Int cell = NormalizedToCell(normalizedPoint);
                return IsWalkable(cell);
            }

            /// <summary>
            /// Checks both ends, then evenly spaced points between them. For example, a length of
            /// 0.1 with step 0.02 gives 5 sections, so the points at t = 0.2, 0.4, 0.6 and 0.8 are
            /// tested. Steps below 0.001 are raised to 0.001, and thin walls narrower than the step
            /// can be missed.
            /// </summary>
            private bool IsSegmentWalkable(Vector2 start, Vector2 end, float sampleStep)
            {
                if (!IsPointWalkable(start) || !IsPointWalkable(end)) return false;

                float distance = Vector2.Distance(start, end);
                if (distance <= 0.0001f) return true;
                float clampedSampleStep = Mathf.Max(0.001f, sampleStep);

                int sampleCount = Mathf.Max(2, Mathf.CeilToInt(distance / clampedSampleStep));
                for (int i = 1; i < sampleCount; i++)
                {
                    float t = i / (float)sampleCount;
                    Vector2 sample = Vector2.Lerp(start, end, t);
                    if (!IsPointWalkable(sample)) return false;
                }

                return true;
            }

            /// <summary>
            /// A diagonal move needs both side cells free, so paths never cut across the corner of
            /// a blocked cell.
            /// </summary>
            private bool CanTraverse(Vector2Int from, Vector2Int to)
            {
                Vector2Int delta = to - from;
                if (Mathf.Abs(delta.x) != 1 || Mathf.Abs(delta.y) != 1) return true;

                Vector2Int horizontal = new(to.x, from.y);
                Vector2Int vertical = new(from.x, to.y);
                return IsWalkable(horizontal) && IsWalkable(vertical);
            }

            /// <summary>
            /// Clamps the point into 0..1, then into the last cell. For example, x = 0.5 with 64
            /// columns is column 32, and x = 1 is column 63 rather than 64.
            /// </summary>
            private Vector2Int NormalizedToCell(Vector2 normalizedPoint)
            {
                int x = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(normalizedPoint.x) * _columns), 0, _columns - 1);
                int y = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(normalizedPoint.y) * _rows), 0, _rows - 1);
                return new Vector2Int(x, y);
            }

            private Vector2 CellToNormalized(Vector2Int cell)
            {
                return new Vector2(
                    (cell.x + 0.5f) / _columns,
                    (cell.y + 0.5f) / _rows);
            }

            private bool IsWalkable(Vector2Int cell)
            {
                if (cell.x < 0 || cell.y < 0 || cell.x >= _columns || cell.y >= _rows)
                    return false;

                return _walkable[cell.x, cell.y];
            }

            /// <summary>
            /// Row-major layout. For example, cell (3,2) with 64 columns is index 131, and
            /// FromIndex reverses it.
            /// </summary>
            private int ToIndex(Vector2Int cell)
            {
                return (cell.y * _columns) + cell.x;
            }

            private Vector2Int FromIndex(int index)
            {
                int y = index / _columns;
                int x = index - (y * _columns);
                return new Vector2Int(x, y);
            }

            /// <summary>
            /// Straight-line distance never exceeds the true cost of 1 per straight step and root 2
            /// per diagonal, so the estimate never overstates the distance left.
            /// </summary>
            private static float Heuristic(Vector2Int a, Vector2Int b)
            {
                return Vector2Int.Distance(a, b);
            }

            /// <summary>
            /// Reads the pixel under the point. A cell is walkable when the mean of red, green and
            /// blue times alpha reaches the threshold. For example, opaque white scores 1 and
            /// half-transparent white scores 0.5.
            /// </summary>
            private static bool SampleMask(Texture2D texture, Vector2 normalizedPoint, float threshold)
            {
                int x = Mathf.Clamp(
                    Mathf.FloorToInt(Mathf.Clamp01(normalizedPoint.x) * texture.width),
                    0,
                    texture.width - 1);
                int y = Mathf.Clamp(
                    Mathf.FloorToInt(Mathf.Clamp01(normalizedPoint.y) * texture.height),
                    0,
                    texture.height - 1);

                Color pixel = texture.GetPixel(x, y);
                float luminance = (pixel.r + pixel.g + pixel.b) / 3f;
                return luminance * pixel.a >= threshold;
            }

            /// <summary>
            /// Each iteration marks as blocked every walkable cell with a blocked or off-grid cell
            /// among its eight neighbours. Each pass reads the previous state, so the blocked area
            /// grows by exactly one cell per iteration and the border rows and columns become
            /// blocked.
            /// </summary>
            private static void InflateBlockedCells(bool[,] walkable, int iterations)
            {
                int columns = walkable.GetLength(0);
                int rows = walkable.GetLength(1);

                for (int iteration = 0; iteration < iterations; iteration++)
                {
                    bool[,] inflated = (bool[,])walkable.Clone();
                    for (int y = 0; y < rows; y++)
                    {
                        for (int x = 0; x < columns; x++)
                        {
                            if (!walkable[x, y])
                            {
                                inflated[x, y] = false;
                                continue;
                            }

                            bool touchesBlockedCell = false;
                            for (int neighborY = y - 1; neighborY <= y + 1; neighborY++)
                            {
                                for (int neighborX = x - 1; neighborX <= x + 1; neighborX++)
                                {
                                    if (neighborX < 0 || neighborY < 0 || neighborX >= columns || neighborY >= rows)
                                    {
                                        touchesBlockedCell = true;
                                        break;
                                    }

                                    if (!walkable[neighborX, neighborY])
                                    {
                                        touchesBlockedCell = true;
                                        break;
                                    }
                                }

                                if (touchesBlockedCell) break;
                            }

                            inflated[x, y] = !touchesBlockedCell;
                        }
                    }

                    // Array.Copy works on the flattened multidimensional array, so the whole
                    // inflated grid becomes the input of the next iteration.
                    Array.Copy(inflated, walkable, inflated.Length);
                }
            }
        }
    }
}
