/*
 * Drives the hyperdrive crew-station panel through three steps: choosing a destination, charging
 * and preparing. The hold-to-jump control appears only once all three steps report ready. State
 * arrives through global signals tagged with a ship id. Each handler drops events for other ships,
 * caches the value in a field, redraws the affected step, and calls UpdateJumpUi last so it reads
 * fresh ready flags. The star map UI supplies the selected destination and the path check, and the
 * prepare and jump buttons send named cues for the assigned ship. While a jump is under way, the
 * step view is swapped for an in-transit view.
 */
using System.Globalization;
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Universe;
using VALVATOR.Scripting;
using ZLinq;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityUtilities;
using Color = UnityEngine.Color;

namespace VALVATOR.UI.CrewStations.Hyperdrive
{
    public class HyperjumpUi : MonoBehaviour, IHyperdriveModuleSettingsConsumer
    {
        /// <summary>
        /// Supplies the id that every signal handler compares against; events carrying any other id
        /// are ignored.
        /// </summary>
        [SerializeField] protected AssignedShip assignedShip;

        [Header("General")]
        [SerializeField] private GameObject notJumpingContainer;
        [SerializeField] private GameObject jumpingContainer;

        [Header("Select a Destination")]
        [SerializeField] private HyperjumpStepUi selectDestinationUi;
        [SerializeField] private TextMeshProUGUI destinationLabel;
        [SerializeField] private TextMeshProUGUI destinationDescription;
        [SerializeField] private TextMeshProUGUI invalidDestinationLabel;
        [SerializeField] private StarMapUi starMapUi;
        /// <summary>
        /// Colours and messages used by UpdateDestinationSelection to mark a selection as usable or
        /// not.
        /// </summary>
        [SerializeField] private Color validDestinationColor = Color.cyan;
        [SerializeField] private Color invalidDestinationColor = Color.orange;
        [SerializeField] private string alreadyAtSelectedLocationText = "ALREADY AT THE SELECTED LOCATION";
        [SerializeField] private string noPathText = "NO COURSE FROM HERE AVAILABLE";
        /// <summary>
        /// selectedDestination comes from the star map selection event and currentLocationId from
        /// the current-location signal. UpdateDestinationSelection compares their ids, and both
        /// fields are shown read-only in the inspector.
        /// </summary>
        [SerializeField, ReadOnly] private Location selectedDestination;
        [SerializeField, ReadOnly] private string currentLocationId = "";

        [Header("Charge Hyperdrive")]
        [SerializeField] private HyperjumpStepUi chargeUi;
        [SerializeField] private TextMeshProUGUI thresholdLabel;
        [SerializeField] private GradientPercentText repairValue;
        [SerializeField] private GradientPercentText powerValue;
        [SerializeField] private RingGauge chargeRingGauge;
        /// <summary>
        /// Templates whose "{X}" placeholder is replaced at runtime. For example, a threshold of
        /// 0.8 fills thresholdInstructions with "80".
        /// </summary>
        [SerializeField] private string chargeLabel = "CHARGE {X}";
        [SerializeField] private string thresholdInstructions = "TO CHARGE, BOTH POWER & REPAIRS MUST BE {X}%+";
        [SerializeField] private Color belowThresholdColor = Color.red;
        [SerializeField] private Color aboveThresholdColor = Color.green;

        [Header("Prepare for Jump")]
        [SerializeField] private HyperjumpStepUi prepareUi;
        [SerializeField] private HexButton prepareButton;
        [SerializeField] private GameObject preparationsInProgressContainer;
        [SerializeField] private GameObject awaitingAnotherSpecialProcedureContainer;
        [SerializeField] private GameObject notPreparedContainer;
        [SerializeField] private GameObject preparedContainer;
        [SerializeField] private LabeledPercentSlider preparationProgressSlider;
        /// <summary>
        /// Filled by OnHyperjumpLabelChanged with the label value, then upper-cased.
        /// </summary>
        [SerializeField] private string prepareLabel = "PREPARE FOR {X}";

        [Header("Jump")]
        [SerializeField] private GameObject jumpContainer;
        [SerializeField] private TextMeshProUGUI timeRemainingLabel;
        [SerializeField] private TextMeshProUGUI jumpLabel;
        [SerializeField] private HexHoldButton jumpButton;
        /// <summary>
        /// Stores the destination id of the jump in progress, for inspection only.
        /// </summary>
        [SerializeField, ReadOnly] private string jumpingTo;

        [Header("Jumping")]
        [SerializeField] private TextMeshProUGUI inTransitLabel;
        /// <summary>
        /// Filled with the destination name, or the raw id when the name is null, then upper-cased.
        /// </summary>
        [SerializeField] private string inTransitText = "IN TRANSIT TO {X}";

        /// <summary>
        /// These are fractions as sent by the signals; the gauge handlers multiply them by 100, so
        /// 0.6 displays as 60.
        /// </summary>
        private float _threshold;
        private float _charge;

        private bool _validDestinationSelected;
        /// <summary>
        /// True when _charge is at or above _threshold; recomputed by UpdateCharged whenever either
        /// value changes.
        /// </summary>
        private bool _charged;

        /// <summary>
        /// The last preparation received; UpdatePreparednessUi reads its state and remaining
        /// seconds.
        /// </summary>
        private HyperjumpPreparation _preparation;

        /// <summary>
        /// The system key that health and power signals must carry for this panel to display them.
        /// </summary>
        private const string SystemId = "Hyperdrive";

        /// <summary>
        /// Holds defaults until Init supplies real settings.
        /// </summary>
        private HyperdriveModuleSettings _settings = new();

        private void Awake()
        {
            // connect button actions
            prepareButton.onClick.AddListener(OnPrepareButton);
            jumpButton.onClick.AddListener(OnJumpButton);

            // handle UI updates
            starMapUi.SelectedLocationChangedEvent += OnSelectedLocationChanged;
            // Signals.Get returns one shared signal per type, so this panel hears events for every
            // ship; that is why each handler checks the id.
            Signals.Get<HyperdriveChargeChangedSignal>().AddListener(OnHyperdriveChargeChanged);
            Signals.Get<HyperdriveChargeThresholdChangedSignal>().AddListener(OnHyperdriveChargeThresholdChanged);
            Signals.Get<HyperjumpPreparationChangedSignal>().AddListener(OnHyperjumpPreparationChanged);
            Signals.Get<HyperjumpingToChangedSignal>().AddListener(OnJumpingToChanged);
            Signals.Get<ControlCenterProgressChangedSignal>().AddListener(OnSpecialProcedureProgressChanged);
            Signals.Get<StarMapCurrentLocationChangedSignal>().AddListener(OnCurrentLocationChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().AddListener(OnHyperdriveLabelChanged);
            Signals.Get<HyperjumpLabelChangedSignal>().AddListener(OnHyperjumpLabelChanged);
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener(OnSystemHealthPercentChanged);
            Signals.Get<SystemPowerPercentChangedSignal>().AddListener(OnSystemPowerPercentChanged);

            // initialize ui
            selectDestinationUi.SetReady(false);
            destinationLabel.SetText(string.Empty);
            destinationDescription.SetText(string.Empty);
            invalidDestinationLabel.SetText(string.Empty);
            chargeUi.SetReady(false);
            prepareUi.SetReady(false);

            notPreparedContainer.SetActive(true);
            preparedContainer.SetActive(false);
            jumpContainer.SetActive(false);

            notJumpingContainer.SetActive(true);
            jumpingContainer.SetActive(false);
            preparationsInProgressContainer.SetActive(false);
            awaitingAnotherSpecialProcedureContainer.SetActive(false);
        }

        private void OnDestroy()
        {
            // Removes every listener added in Awake; otherwise the shared signals would keep
            // calling into the destroyed component.
            prepareButton.onClick.RemoveListener(OnPrepareButton);
            jumpButton.onClick.RemoveListener(OnJumpButton);

            starMapUi.SelectedLocationChangedEvent -= OnSelectedLocationChanged;
            Signals.Get<HyperdriveChargeChangedSignal>().RemoveListener(OnHyperdriveChargeChanged);
            Signals.Get<HyperdriveChargeThresholdChangedSignal>().RemoveListener(OnHyperdriveChargeThresholdChanged);
            Signals.Get<HyperjumpPreparationChangedSignal>().RemoveListener(OnHyperjumpPreparationChanged);
            Signals.Get<HyperjumpingToChangedSignal>().RemoveListener(OnJumpingToChanged);
            Signals.Get<ControlCenterProgressChangedSignal>().RemoveListener(OnSpecialProcedureProgressChanged);
            Signals.Get<StarMapCurrentLocationChangedSignal>().RemoveListener(OnCurrentLocationChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().RemoveListener(OnHyperdriveLabelChanged);
            Signals.Get<HyperjumpLabelChangedSignal>().RemoveListener(OnHyperjumpLabelChanged);
            Signals.Get<SystemHealthPercentChangedSignal>().RemoveListener(OnSystemHealthPercentChanged);
            Signals.Get<SystemPowerPercentChangedSignal>().RemoveListener(OnSystemPowerPercentChanged);
        }

        public void Init(HyperdriveModuleSettings settings)
        {
            // A null argument falls back to default settings, and Validate runs before any label
            // is read from them.
            _settings = settings ?? new HyperdriveModuleSettings();
            _settings.Validate();

            selectDestinationUi.SetLabel(_settings.selectDestinationLabel);
            selectDestinationUi.SetReady(false);

            chargeUi.SetLabel(_settings.chargeLabel);
            chargeUi.SetReady(false);

            prepareUi.SetLabel(_settings.prepareLabel);
            prepareUi.SetReady(false);

            // For example, a jumpVerb of "jump" produces "HOLD TO JUMP".
            jumpLabel.SetText("HOLD TO " + _settings.jumpVerb.ToUpperInvariant());
        }

        private void OnCurrentLocationChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            currentLocationId = value;
            // Whether the destination is valid depends on the current location, so it is
            // re-evaluated here before the jump gate is checked.
            UpdateDestinationSelection();
            UpdateJumpUi();
        }

        private void OnSelectedLocationChanged(Location destination)
        {
            selectedDestination = destination;
            UpdateDestinationSelection();
            UpdateJumpUi();
        }

        private void UpdateDestinationSelection()
        {
            // With no selection, all destination text is cleared and the step is marked not ready.
            if (selectedDestination == null)
            {
                destinationLabel.SetText(string.Empty);
                destinationDescription.SetText(string.Empty);
                invalidDestinationLabel.SetText(string.Empty);
                selectDestinationUi.SetReady(false);
            }
            else
            {
                destinationLabel.SetText(selectedDestination.name.ToUpper(CultureInfo.CurrentCulture));
                destinationDescription.SetText(selectedDestination.description.ToUpper(CultureInfo.CurrentCulture));

                // The checks run in order, so being at the destination takes priority over having
                // no path. Only a selection that passes both checks is coloured valid and marks
                // the step ready.
                if (selectedDestination.id == currentLocationId)
                {
                    destinationLabel.color = invalidDestinationColor;
                    destinationDescription.color = invalidDestinationColor;
                    invalidDestinationLabel.SetText(alreadyAtSelectedLocationText);
                    selectDestinationUi.SetReady(false);
                }
                else if (!starMapUi.IsValidPathAvailable())
                {
                    destinationLabel.color = invalidDestinationColor;
                    destinationDescription.color = invalidDestinationColor;
                    invalidDestinationLabel.SetText(noPathText);
                    selectDestinationUi.SetReady(false);
                }
                else
                {
                    destinationLabel.color = validDestinationColor;
                    destinationDescription.color = validDestinationColor;
                    invalidDestinationLabel.SetText(string.Empty);
                    selectDestinationUi.SetReady(true);
                }
            }
        }

        private void OnHyperdriveChargeChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            _charge = value;
            UpdateCharged();
            // The gauge takes percent, so a charge of 0.42 is drawn as 42.
            chargeRingGauge.SetPercent(value * 100f);
        }

        private void OnHyperdriveChargeThresholdChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            _threshold = value;
            UpdateCharged();
            chargeRingGauge.SetThresholdPercent(value * 100f);
            // Rounds to a whole percent: 0.755 becomes 76, which is then placed into the
            // instructions template.
            thresholdLabel.SetText(thresholdInstructions.Replace("{X}", $"{Mathf.RoundToInt(value * 100f)}"));
            // A new gradient is built whenever the threshold moves, so the repair and power
            // readouts change colour at the new line.
            var updatedGradient = CreateUpdatedGradient();
            repairValue.SetGradient(updatedGradient);
            powerValue.SetGradient(updatedGradient);
        }

        /// <summary>
        /// Builds a two-colour gradient: the below-threshold colour runs from 0 and the
        /// above-threshold colour runs to 1, and all alpha is opaque. Two colour keys sit at the
        /// threshold, one offset by Mathf.Epsilon, so the colours switch in a step instead of
        /// fading into each other.
        /// </summary>
        private Gradient CreateUpdatedGradient()
        {
            var updatedGradient = new Gradient();

            GradientColorKey[] colorKey = {
                new(belowThresholdColor, 0f),
                new(belowThresholdColor, _threshold - Mathf.Epsilon),
                new(aboveThresholdColor, _threshold),
                new(aboveThresholdColor, 1.0f) };

            GradientAlphaKey[] alphaKey = { new(1.0f, 0.0f), new(1.0f, 1.0f) };

            updatedGradient.SetKeys(colorKey, alphaKey);

            return updatedGradient;
        }

        private void UpdateCharged()
        {
            // A value equal to the threshold counts as charged. Charge 0.5 against a threshold of
            // 0.75 is not charged; 0.75 against 0.75 is.
            _charged = _charge >= _threshold;
            chargeUi.SetReady(_charged);
            // The charged state feeds the jump gate, so the gate is rechecked on every charge or
            // threshold change.
            UpdateJumpUi();
        }

        private void OnJumpingToChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // A null or empty value means no jump is in progress, so the step view is restored and
            // preparedness is redrawn.
            if (string.IsNullOrEmpty(value))
            {
                notJumpingContainer.SetActive(true);
                jumpingContainer.SetActive(false);
                UpdatePreparednessUi();
            }
            else
            {
                notJumpingContainer.SetActive(false);
                jumpingContainer.SetActive(true);
                jumpingTo = value;
                // Looks up the destination only to show its name in the in-transit label.
                var destination = starMapUi.StarMap.GetLocation(value);
                var name = destination.name ?? value;
                inTransitLabel.SetText(inTransitText.Replace("{X}", name).ToUpperInvariant());
            }
        }

        private void OnHyperjumpPreparationChanged(int targetObjectId, HyperjumpPreparation value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // Preparedness must be redrawn before UpdateJumpUi, because the jump gate reads
            // prepareUi.Ready, which UpdatePreparednessUi sets.
            _preparation = value;
            UpdatePreparednessUi();
            UpdateJumpUi();
        }

        private void UpdatePreparednessUi()
        {
            // All four state panels are hidden first, so at most the one matching the current
            // state is shown. A state that no branch matches leaves all four hidden.
            notPreparedContainer.SetActive(false);
            preparationsInProgressContainer.SetActive(false);
            awaitingAnotherSpecialProcedureContainer.SetActive(false);
            preparedContainer.SetActive(false);

            prepareUi.SetReady(_preparation.PreparationState ==
                               HyperjumpPreparationState.ReadyToJump);

            if (_preparation.PreparationState ==
                HyperjumpPreparationState.WaitingForControlCenter)
            {
                awaitingAnotherSpecialProcedureContainer.SetActive(true);
            }

            if (_preparation.PreparationState == HyperjumpPreparationState.Preparing)
            {
                preparationsInProgressContainer.SetActive(true);
            }

            if (_preparation.PreparationState == HyperjumpPreparationState.ReadyToJump)
            {
                preparedContainer.SetActive(true);
                // Integer division and remainder split the seconds into mm:ss, so 125 becomes
                // "02:05". D2 pads to at least two digits but does not cap them, so 6000 seconds
                // shows as "100:00".
                var preparedSecondsRemaining = _preparation.PreparedSecondsRemaining % 60;
                var preparedMinutesRemaining = _preparation.PreparedSecondsRemaining / 60;
                var seconds = preparedSecondsRemaining.ToString("D2");
                var minutes = preparedMinutesRemaining.ToString("D2");
                var preparedTimeRemaining = $"{minutes}:{seconds}";
                timeRemainingLabel.SetText(preparedTimeRemaining);
            }

            if (_preparation.PreparationState == HyperjumpPreparationState.NotPrepared)
            {
                notPreparedContainer.SetActive(true);
            }
        }

        private void UpdateJumpUi()
        {
            // The jump control appears only when all three step indicators report ready.
            if (selectDestinationUi.Ready && chargeUi.Ready && prepareUi.Ready)
            {
                jumpContainer.SetActive(true);
            }
            else
            {
                jumpContainer.SetActive(false);
            }
        }

        private void OnPrepareButton()
        {
            // Sends the prepare cue for this ship with an empty payload; the resulting state comes
            // back through the preparation signal.
            Cue.CreateAndExecute("Hyperdrive.TriggerPrepareForHyperjump", new { }, assignedShip.Id);
        }

        private void OnJumpButton()
        {
            // Sends the jump cue with the selected destination id, an empty scripted sequence and
            // automated interruption allowed. The in-transit view changes only when the jumping-to
            // signal arrives.
            Cue.CreateAndExecute("Hyperdrive.TriggerHyperjump", new { locationId = selectedDestination.id, scriptedSequence = "", allowAutomatedInterruption=true }, assignedShip.Id);
        }

        private void OnSpecialProcedureProgressChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // Out-of-range progress is clamped, so 1.2 shows as 1 and -0.1 as 0.
            preparationProgressSlider.Slider.value = Mathf.Clamp01(value);
        }

        private void OnSystemHealthPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Ignores health reports for systems other than the hyperdrive.
            if (systemKey != SystemId)
            {
                return;
            }

            // The value is passed through unscaled, unlike the charge values, which are multiplied
            // by 100.
            repairValue.SetPercent(value);
        }

        private void OnSystemPowerPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            if (systemKey != SystemId)
            {
                return;
            }

            powerValue.SetPercent(value);
        }

        private void OnHyperdriveLabelChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Replaces whatever label Init set. For example, a value of "warp" produces "CHARGE
            // WARP".
            chargeUi.SetLabel(chargeLabel.Replace("{X}", value).ToUpperInvariant());
        }

        private void OnHyperjumpLabelChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Replaces the label Init set, filling the prepare template with the value and
            // upper-casing the result.
            prepareUi.SetLabel(prepareLabel.Replace("{X}", value).ToUpperInvariant());
        }
    }
}
