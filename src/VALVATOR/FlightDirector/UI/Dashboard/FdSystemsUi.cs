/*
 * Keeps a flight-director dashboard panel in two-way sync with one ship's systems state. Incoming
 * signals are filtered by the assigned ship's id and pushed into sliders, toggles and labels.
 * While that happens, a shared pause flag keeps the resulting widget callbacks from being sent
 * back out as cues. User edits go out as cues targeting the same ship. Health, power and
 * reactor-temperature slider drags are throttled: the first change goes out at once, and later
 * changes go out at most once per 200 ms interval, with the newest value delivered by a trailing
 * delayed send. Awake wires every listener and OnDestroy unwires them and cancels any pending
 * delayed sends.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI;
using deVoid.Utils;
using EditorAttributes;
using AYellowpaper.SerializedCollections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    /// <summary>
    /// Each incoming handler ignores events whose target id differs from assignedShip.Id, so
    /// several panels can share the global signals while each follows its own ship.
    /// </summary>
    public class FdSystemsUi : MonoBehaviour
    {
        /// <summary>
        /// Keyed by system id. Incoming health, reinforced and exposed updates only reach systems
        /// whose key matches exactly, and the "Stealth" and "Hyperdrive" entries must exist for the
        /// label and installed handlers.
        /// </summary>
        [Space(10f)]
        [SerializeField]
        protected SerializedDictionary<string, RepairListItem> repairListItems
            = new SerializedDictionary<string, RepairListItem>();

        /// <summary>
        /// Last parsed exposed-system list, kept so it can be inspected; it is replaced wholesale
        /// on every list signal.
        /// </summary>
        [SerializeField, ReadOnly]
        private List<string> exposedSystems = new List<string>();

        /// <summary>
        /// Last parsed reinforced-system list, replaced wholesale on every list signal like the
        /// exposed list.
        /// </summary>
        [SerializeField, ReadOnly]
        private List<string> reinforcedSystems = new List<string>();

        [SerializeField]
        private AssignedShip assignedShip;

        [SerializeField]
        private Toggle damageAbsorptionToggle;

        [SerializeField]
        private Button damageRandomSystemButton;

        [SerializeField]
        private Button damageAllSystemsButton;

        [SerializeField]
        private Button repairAllSystemsButton;

        [SerializeField]
        private Button impactEffectButton;

        [SerializeField]
        private SliderEntryWidget repairSpeedSlider;

        [Header("Reactor")]
        [SerializeField]
        private SliderEntryWidget reactorTemperatureSlider;

        [SerializeField]
        private GameObject reactorTemperatureLabel;

        [SerializeField]
        private TextMeshProUGUI blowoutButtonLabel;

        [SerializeField]
        private TextMeshProUGUI blowoutCountdownLabel;

        [SerializeField]
        private Tooltip blowoutTooltip;

        [SerializeField]
        private Button blowoutReactorButton;

        /// <summary>
        /// Mirrors the latest blowout-warning signal; together with blownOut it decides in
        /// UpdateWarning whether the countdown or the temperature label is visible.
        /// </summary>
        [SerializeField]
        [ReadOnly]
        private bool showWarning;

        [SerializeField]
        [ReadOnly]
        private bool blownOut;

        /// <summary>
        /// Keyed by system id; incoming power updates for keys not present here are dropped.
        /// </summary>
        [Space(10f)]
        [SerializeField]
        protected SerializedDictionary<string, SliderEntryWidget> powerSliders
            = new SerializedDictionary<string, SliderEntryWidget>();

        /// <summary>
        /// Used for the blowout button text and tooltip; replaced by each blowout-name signal.
        /// </summary>
        [SerializeField]
        [ReadOnly]
        private string blowoutName = "Blowout";

        /// <summary>
        /// The exact delegate instances subscribed to each health slider, stored so OnDestroy can
        /// unsubscribe the same instances.
        /// </summary>
        private readonly Dictionary<string, Action<float>> _healthLevelChangedHandlersBySystem = new Dictionary<string, Action<float>>();
        /// <summary>
        /// At most one trailing-send token per system. An entry exists only while a delayed send is
        /// scheduled and not yet finished or cancelled.
        /// </summary>
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> _healthLevelUpdateCtsBySystem = new Dictionary<string, System.Threading.CancellationTokenSource>();
        /// <summary>
        /// Newest unsent value per system. The key is absent once that value has been sent, which
        /// tells a trailing task there is nothing to do.
        /// </summary>
        private readonly Dictionary<string, float> _pendingHealthLevelBySystem = new Dictionary<string, float>();
        /// <summary>
        /// Unscaled time of the last send per system. A missing key means the next change is sent
        /// immediately.
        /// </summary>
        private readonly Dictionary<string, float> _lastHealthLevelSentTimeBySystem = new Dictionary<string, float>();

        private readonly Dictionary<string, Action<float>> _powerLevelChangedHandlersBySystem = new Dictionary<string, Action<float>>();
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> _powerLevelUpdateCtsBySystem = new Dictionary<string, System.Threading.CancellationTokenSource>();
        private readonly Dictionary<string, float> _pendingPowerLevelBySystem = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _lastPowerLevelSentTimeBySystem = new Dictionary<string, float>();
        /// <summary>
        /// Stored for the same reason as the per-system handler maps: unsubscribing needs the
        /// identical delegate.
        /// </summary>
        private Action<float> _reactorTemperatureChangedHandler;

        /// <summary>
        /// Minimum spacing between health cues for one system; each system is throttled
        /// independently.
        /// </summary>
        private const int HealthLevelUpdateIntervalMs = 200;
        private const int PowerLevelUpdateIntervalMs = 200;
        /// <summary>
        /// Single-slot equivalents of the per-system maps for the one reactor slider. Flags replace
        /// key presence: _hasSentReactorTemperature plays the role of an existing last-sent entry,
        /// and _hasPendingReactorTemperature that of a pending entry.
        /// </summary>
        private System.Threading.CancellationTokenSource _reactorTemperatureUpdateCt;
        private float _pendingReactorTemperature;
        private bool _hasPendingReactorTemperature;
        private bool _hasSentReactorTemperature;
        private float _lastReactorTemperatureSentTime;
        private const int ReactorTemperatureUpdateIntervalMs = 200;

        /// <summary>
        /// Raised around each programmatic widget update so the widget's change callback, which may
        /// fire (Toggle.isOn does), does not send the incoming value back out as a user cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;

        private const string StealthSystemId = "Stealth";
        private const string HyperdriveSystemId = "Hyperdrive";

        /// <summary>
        /// Subscriptions are made here rather than in OnEnable, so a disabled panel still tracks
        /// signals and keeps its widgets current.
        /// </summary>
        private void Awake()
        {
            Signals.Get<CharacterDamageAbsorptionEnabledChangedSignal>().AddListener(OnCharacterDamageAbsorptionEnabledChanged);
            Signals.Get<RepairSpeedChangedSignal>().AddListener(OnRepairSpeedChanged);
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener(OnSystemHealthPercentChanged);
            Signals.Get<ReinforcedSystemListChangedSignal>().AddListener(OnReinforcedSystemListChanged);
            Signals.Get<ExposedSystemListChangedSignal>().AddListener(OnExposedSystemListChanged);
            Signals.Get<SystemPowerPercentChangedSignal>().AddListener(OnSystemPowerPercentChanged);
            Signals.Get<ReactorTemperatureChangedSignal>().AddListener(OnReactorTemperatureChanged);
            Signals.Get<ReactorShowBlowoutWarningChangedSignal>().AddListener(OnShowBlowoutWarningChanged);
            Signals.Get<ReactorBlowoutWarningSecondsChangedSignal>().AddListener(OnBlowoutWarningSecondsChanged);
            Signals.Get<ReactorBlowoutNameChangedSignal>().AddListener(OnBlowoutNameChanged);
            Signals.Get<StealthLabelChangedSignal>().AddListener(OnStealthLabelChanged);
            Signals.Get<HasStealthChangedSignal>().AddListener(OnStealthInstalledChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().AddListener(OnHyperdriveLabelChanged);

            damageAbsorptionToggle.onValueChanged.AddListener(OnDamageAbsorptionToggleChanged);
            damageRandomSystemButton.onClick.AddListener(OnDamageRandomSystemButtonClicked);
            damageAllSystemsButton.onClick.AddListener(OnDamageAllSystemsButtonClicked);
            repairAllSystemsButton.onClick.AddListener(OnRepairAllSystemsButtonClicked);
            impactEffectButton.onClick.AddListener(OnImpactEffectButtonClicked);
            blowoutReactorButton.onClick.AddListener(OnBlowoutReactorButtonClicked);

            repairSpeedSlider.OnValueChanged += OnRepairSpeedSliderChanged;

            // The closure captures the per-iteration systemId, so each slider and toggle reports
            // changes under its own key.
            foreach (var (systemId, item) in repairListItems)
            {
                var handler = new Action<float>(value => OnUserSetHealthLevel(systemId, value));
                _healthLevelChangedHandlersBySystem[systemId] = handler;
                item.sliderWidget.OnValueChanged += handler;
                item.reinforceToggle.onValueChanged.AddListener(value => OnUserSetReinforced(systemId, value));
                item.exposeToggle.onValueChanged.AddListener(value => OnUserSetExposed(systemId, value));
            }

            foreach (var (systemId, slider) in powerSliders)
            {
                var handler = new Action<float>(value => OnUserSetPowerLevel(systemId, value));
                _powerLevelChangedHandlersBySystem[systemId] = handler;
                slider.OnValueChanged += handler;
            }

            var reactorHandler = new Action<float>(OnUserSetReactorTemperature);
            _reactorTemperatureChangedHandler = reactorHandler;
            reactorTemperatureSlider.OnValueChanged += reactorHandler;
        }

        private void OnDestroy()
        {
            Signals.Get<CharacterDamageAbsorptionEnabledChangedSignal>().RemoveListener(OnCharacterDamageAbsorptionEnabledChanged);
            Signals.Get<RepairSpeedChangedSignal>().RemoveListener(OnRepairSpeedChanged);
            Signals.Get<SystemHealthPercentChangedSignal>().RemoveListener(OnSystemHealthPercentChanged);
            Signals.Get<ReinforcedSystemListChangedSignal>().RemoveListener(OnReinforcedSystemListChanged);
            Signals.Get<ExposedSystemListChangedSignal>().RemoveListener(OnExposedSystemListChanged);
            Signals.Get<SystemPowerPercentChangedSignal>().RemoveListener(OnSystemPowerPercentChanged);
            Signals.Get<ReactorTemperatureChangedSignal>().RemoveListener(OnReactorTemperatureChanged);
            Signals.Get<ReactorShowBlowoutWarningChangedSignal>().RemoveListener(OnShowBlowoutWarningChanged);
            Signals.Get<ReactorBlowoutWarningSecondsChangedSignal>().RemoveListener(OnBlowoutWarningSecondsChanged);
            Signals.Get<ReactorBlowoutNameChangedSignal>().RemoveListener(OnBlowoutNameChanged);
            Signals.Get<StealthLabelChangedSignal>().RemoveListener(OnStealthLabelChanged);
            Signals.Get<HasStealthChangedSignal>().RemoveListener(OnStealthInstalledChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().RemoveListener(OnHyperdriveLabelChanged);

            damageAbsorptionToggle.onValueChanged.RemoveListener(OnDamageAbsorptionToggleChanged);
            damageRandomSystemButton.onClick.RemoveListener(OnDamageRandomSystemButtonClicked);
            damageAllSystemsButton.onClick.RemoveListener(OnDamageAllSystemsButtonClicked);
            repairAllSystemsButton.onClick.RemoveListener(OnRepairAllSystemsButtonClicked);
            impactEffectButton.onClick.RemoveListener(OnImpactEffectButtonClicked);
            blowoutReactorButton.onClick.RemoveListener(OnBlowoutReactorButtonClicked);

            repairSpeedSlider.OnValueChanged -= OnRepairSpeedSliderChanged;

            // Health slider handlers are removed through the stored delegates; power sliders
            // follow the same pattern below.
            foreach (var (systemId, item) in repairListItems)
            {
                if (_healthLevelChangedHandlersBySystem.TryGetValue(systemId, out var handler))
                {
                    item.sliderWidget.OnValueChanged -= handler;
                }

                item.reinforceToggle.onValueChanged.RemoveListener(isOn => OnUserSetReinforced(systemId, isOn));
                item.exposeToggle.onValueChanged.RemoveListener(isOn => OnUserSetExposed(systemId, isOn));
            }

            foreach (var (systemId, slider) in powerSliders)
            {
                if (_powerLevelChangedHandlersBySystem.TryGetValue(systemId, out var handler))
                {
                    slider.OnValueChanged -= handler;
                }
            }

            // Clearing the throttling state cancels every scheduled trailing send, so no cue for
            // this ship is sent after the panel is gone.
            _healthLevelChangedHandlersBySystem.Clear();
            CancelAllPendingHealthLevelUpdates();
            _powerLevelChangedHandlersBySystem.Clear();
            CancelAllPendingPowerLevelUpdates();

            // Guarded because the slider reference may already be null if its object was destroyed
            // first, and because Awake may not have stored a handler.
            if (reactorTemperatureSlider != null && _reactorTemperatureChangedHandler != null)
            {
                reactorTemperatureSlider.OnValueChanged -= _reactorTemperatureChangedHandler;
            }

            _reactorTemperatureChangedHandler = null;
            CancelPendingReactorTemperatureUpdate();
        }

        /// <summary>
        /// Rebuilds widgetsBySystem from the sliders, using the same "{fieldName}[{systemId}]" form
        /// in error messages. Null or unresolvable sliders are logged and skipped, so the result
        /// can hold fewer entries than the input.
        /// </summary>
        private void PopulateSliderEntryWidgets(
            IReadOnlyDictionary<string, Slider> slidersBySystem,
            Dictionary<string, SliderEntryWidget> widgetsBySystem,
            string fieldName)
        {
            widgetsBySystem.Clear();

            foreach (var (systemId, slider) in slidersBySystem)
            {
                var widget = ResolveSliderEntryWidget(slider, $"{fieldName}[{systemId}]");
                if (widget == null)
                {
                    continue;
                }

                widgetsBySystem[systemId] = widget;
            }
        }

        /// <summary>
        /// GetComponentInParent searches the slider's own GameObject first and then its ancestors.
        /// Null is returned, with an error logged against the slider, when nothing is found.
        /// </summary>
        private SliderEntryWidget ResolveSliderEntryWidget(Slider slider, string fieldName)
        {
            if (slider == null)
            {
                Debug.LogError($"[{nameof(FdSystemsUi)}] Missing slider reference for {fieldName}.", this);
                return null;
            }

            var widget = slider.GetComponentInParent<SliderEntryWidget>();
            if (widget != null)
            {
                return widget;
            }

            Debug.LogError(
                $"[{nameof(FdSystemsUi)}] Could not find a {nameof(SliderEntryWidget)} for {fieldName}. " +
                "Assign a slider that lives under a SliderEntryWidget hierarchy.",
                slider);

            return null;
        }

        private void OnCharacterDamageAbsorptionEnabledChanged(int id, bool value)
        {
            if (assignedShip.Id != id) { return; }
            // The flag is set before isOn is assigned because assigning isOn raises onValueChanged
            // synchronously, which would otherwise send this same value back as a new cue.
            _pauseUiNotificationCueExecution = true;
            damageAbsorptionToggle.isOn = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnDamageAbsorptionToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            // The toggle's new state is sent as the cue's value argument, aimed at the assigned
            // ship.
            Cue.CreateAndExecute("Character.SetDamageAbsorptionEnabled", new { value = isOn }, assignedShip.Id);
        }

        private void OnDamageRandomSystemButtonClicked()
        {
            // Each action button sends only a cue-card id and the ship id; what the card does is
            // defined by that card, not here.
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = "DamageRandomSystem25" }, assignedShip.Id);
        }

        private void OnDamageAllSystemsButtonClicked()
        {
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = "SlightlyDamageAllSystems" }, assignedShip.Id);
        }

        private void OnRepairAllSystemsButtonClicked()
        {
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = "SlightlyRepairAllSystems" }, assignedShip.Id);
        }

        private void OnImpactEffectButtonClicked()
        {
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = "ImpactEffect" }, assignedShip.Id);
        }

        private void OnBlowoutReactorButtonClicked()
        {
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = "BlowoutReactor" }, assignedShip.Id);
        }

        private void OnRepairSpeedChanged(int id, float value)
        {
            if (assignedShip.Id != id) { return; }
            _pauseUiNotificationCueExecution = true;
            // SetValueWithoutNotify is expected to skip the slider's callback; the pause flag
            // guards the case where a widget raises it anyway.
            repairSpeedSlider.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnRepairSpeedSliderChanged(float value)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            Cue.CreateAndExecute("Repairs.SetRepairSpeed", new { value }, assignedShip.Id);
        }

        private void OnReactorTemperatureChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            _pauseUiNotificationCueExecution = true;
            reactorTemperatureSlider.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnSystemHealthPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            if (!repairListItems.TryGetValue(systemKey, out RepairListItem item)) { return; }

            _pauseUiNotificationCueExecution = true;
            // Health arrives as a fraction and the slider shows a percent, e.g. 0.42 becomes 42.
            item.sliderWidget.SetValueWithoutNotify(value * 100f);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnReinforcedSystemListChanged(int targetObjectId, string listString)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            _pauseUiNotificationCueExecution = true;
            // Splits on commas with no trimming, and Contains below is an exact, case-sensitive
            // match. For example, "Shields,Engines" turns on exactly those two toggles and turns
            // every other toggle off. An empty string yields one empty entry and so clears all
            // toggles.
            reinforcedSystems = listString.Split(',').AsValueEnumerable().ToList();
            foreach (var (systemKey, item) in repairListItems)
            {
                item.reinforceToggle.isOn = reinforcedSystems.Contains(systemKey);
            }
            _pauseUiNotificationCueExecution = false;
        }

        private void OnExposedSystemListChanged(int targetObjectId, string listString)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            _pauseUiNotificationCueExecution = true;
            exposedSystems = listString.Split(',').AsValueEnumerable().ToList();
            foreach (var (systemKey, item) in repairListItems)
            {
                item.exposeToggle.isOn = exposedSystems.Contains(systemKey);
            }
            _pauseUiNotificationCueExecution = false;
        }

        private void OnSystemPowerPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            if (!powerSliders.TryGetValue(systemKey, out SliderEntryWidget slider)) { return; }

            _pauseUiNotificationCueExecution = true;
            // Power arrives as a fraction and is shown as a percent, the same as health.
            slider.SetValueWithoutNotify(value * 100f);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnShowBlowoutWarningChanged(int targetObjectId, bool value)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            showWarning = value;
            UpdateWarning();
        }

        private void UpdateWarning()
        {
            // The countdown is shown only while a warning is active and the reactor has not blown
            // out; in every other case the temperature label is shown.
            bool showCountdown = showWarning && !blownOut;
            reactorTemperatureLabel.gameObject.SetActive(!showCountdown);
            blowoutCountdownLabel.gameObject.SetActive(showCountdown);
        }

        private void OnBlowoutWarningSecondsChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            // Negative remaining time is clamped so the label reads "00:00". For example, 75.4
            // seconds formats as "01:15" with the invariant culture.
            value = Mathf.Max(value, 0.0f);
            blowoutCountdownLabel.SetText(TimeSpan.FromSeconds(value).ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        private void OnBlowoutNameChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id) { return; }
            blowoutName = value;
            blowoutButtonLabel.SetText(blowoutName);
            // The tooltip text follows the current blowout name, e.g. "Time Until Reactor Blowout"
            // with the default name.
            blowoutTooltip.SetText($"Time Until Reactor {blowoutName}");
        }

        private void OnUserSetHealthLevel(string systemKey, float value)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            // Throttled because a slider drag can raise many values per second, and each one would
            // otherwise become its own cue.
            QueueHealthLevelUpdate(systemKey, value);
        }

        private void OnUserSetReinforced(string systemKey, bool value)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            Cue.CreateAndExecute("Systems.SetReinforced", new { system = systemKey, value }, assignedShip.Id);
        }

        private void OnUserSetExposed(string systemKey, bool value)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            Cue.CreateAndExecute("Systems.SetExposed", new { system = systemKey, value }, assignedShip.Id);
        }

        /// <summary>
        /// Leading-and-trailing throttle. For example, with the last send at 10.00 s and a new
        /// value at 10.05 s, elapsed is 50 ms and remaining is ceil(200 - 50) = 150 ms, so a
        /// trailing send is scheduled. Further values before it fires overwrite the pending value
        /// and reschedule with a shorter delay, so the newest value goes out close to 10.20 s.
        /// </summary>
        private void QueueHealthLevelUpdate(string systemKey, float value)
        {
            // The pending value is recorded first so that any trailing task already scheduled
            // sends this newest value.
            _pendingHealthLevelBySystem[systemKey] = value;

            // The first change for a system is sent at once, with no delay.
            if (!_lastHealthLevelSentTimeBySystem.TryGetValue(systemKey, out float lastSentTime))
            {
                SendHealthLevelUpdate(systemKey, value);
                _lastHealthLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                _pendingHealthLevelBySystem.Remove(systemKey);
                return;
            }

            // Unscaled time is used so a paused or slowed time scale does not stretch the
            // interval.
            float elapsedMs = (Time.unscaledTime - lastSentTime) * 1000f;
            int remainingMs = Mathf.CeilToInt(HealthLevelUpdateIntervalMs - elapsedMs);
            if (remainingMs <= 0)
            {
                // The interval has already passed, so any trailing task is cancelled first;
                // otherwise it would send a second, stale cue right after this one.
                CancelPendingHealthLevelUpdate(systemKey);
                SendHealthLevelUpdate(systemKey, value);
                _lastHealthLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                _pendingHealthLevelBySystem.Remove(systemKey);
                return;
            }

            ScheduleTrailingHealthLevelUpdate(systemKey, remainingMs);
        }

        /// <summary>
        /// Cancelling the previous task first keeps at most one trailing task per system.
        /// </summary>
        private void ScheduleTrailingHealthLevelUpdate(string systemKey, int delayMs)
        {
            CancelPendingHealthLevelUpdate(systemKey);

            var cts = new System.Threading.CancellationTokenSource();
            _healthLevelUpdateCtsBySystem[systemKey] = cts;
            var token = cts.Token;

            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(delayMs, cancellationToken: token);
                    // Resumes on the main thread before using Time and sending the cue. The check
                    // after it catches a cancellation that arrived during the switch.
                    await UniTask.SwitchToMainThread();
                    token.ThrowIfCancellationRequested();

                    // The pending entry can be gone if an immediate send happened after this task
                    // was scheduled; in that case nothing is sent.
                    if (!_pendingHealthLevelBySystem.TryGetValue(systemKey, out float pending))
                    {
                        return;
                    }

                    SendHealthLevelUpdate(systemKey, pending);
                    _lastHealthLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                    _pendingHealthLevelBySystem.Remove(systemKey);
                }
                catch (OperationCanceledException)
                {
                    // Expected during slider drag; latest value remains pending for the next interval.
                }
                finally
                {
                    // The token is disposed and removed only if it is still the registered one. A
                    // task that was cancelled and replaced must not remove its successor's token,
                    // which CancelPendingHealthLevelUpdate has already swapped in.
                    if (_healthLevelUpdateCtsBySystem.TryGetValue(systemKey, out var current) && ReferenceEquals(current, cts))
                    {
                        try { cts.Dispose(); } catch (ObjectDisposedException) { }
                        _healthLevelUpdateCtsBySystem.Remove(systemKey);
                    }
                }
            });
        }

        private void SendHealthLevelUpdate(string systemKey, float value)
        {
            Cue.CreateAndExecute("Systems.SetSystemHealth", new { system = systemKey, value }, assignedShip.Id);
        }

        /// <summary>
        /// Cancels and disposes the token and removes it from the map, but leaves the pending value
        /// in place for whichever send comes next.
        /// </summary>
        private void CancelPendingHealthLevelUpdate(string systemKey)
        {
            if (!_healthLevelUpdateCtsBySystem.TryGetValue(systemKey, out var cts))
            {
                return;
            }

            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            try { cts.Dispose(); } catch (ObjectDisposedException) { }
            _healthLevelUpdateCtsBySystem.Remove(systemKey);
        }

        /// <summary>
        /// Unlike the single-system cancel, this also forgets pending values and last-send times,
        /// so a later change would be sent immediately as a first change.
        /// </summary>
        private void CancelAllPendingHealthLevelUpdates()
        {
            foreach (var cts in _healthLevelUpdateCtsBySystem.Values)
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                try { cts.Dispose(); } catch (ObjectDisposedException) { }
            }

            _healthLevelUpdateCtsBySystem.Clear();
            _pendingHealthLevelBySystem.Clear();
            _lastHealthLevelSentTimeBySystem.Clear();
        }

        private void OnUserSetPowerLevel(string systemKey, float value)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            QueuePowerLevelUpdate(systemKey, value);
        }

        /// <summary>
        /// The same throttle as QueueHealthLevelUpdate, with its own maps and interval, so health
        /// and power drags on the same system do not delay each other.
        /// </summary>
        private void QueuePowerLevelUpdate(string systemKey, float value)
        {
            _pendingPowerLevelBySystem[systemKey] = value;

            if (!_lastPowerLevelSentTimeBySystem.TryGetValue(systemKey, out float lastSentTime))
            {
                SendPowerLevelUpdate(systemKey, value);
                _lastPowerLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                _pendingPowerLevelBySystem.Remove(systemKey);
                return;
            }

            float elapsedMs = (Time.unscaledTime - lastSentTime) * 1000f;
            int remainingMs = Mathf.CeilToInt(PowerLevelUpdateIntervalMs - elapsedMs);
            if (remainingMs <= 0)
            {
                CancelPendingPowerLevelUpdate(systemKey);
                SendPowerLevelUpdate(systemKey, value);
                _lastPowerLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                _pendingPowerLevelBySystem.Remove(systemKey);
                return;
            }

            ScheduleTrailingPowerLevelUpdate(systemKey, remainingMs);
        }

        private void ScheduleTrailingPowerLevelUpdate(string systemKey, int delayMs)
        {
            CancelPendingPowerLevelUpdate(systemKey);

            var cts = new System.Threading.CancellationTokenSource();
            _powerLevelUpdateCtsBySystem[systemKey] = cts;
            var token = cts.Token;

            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(delayMs, cancellationToken: token);
                    await UniTask.SwitchToMainThread();
                    token.ThrowIfCancellationRequested();

                    // A later immediate send may already have consumed the pending value, in which
                    // case nothing is sent.
                    if (!_pendingPowerLevelBySystem.TryGetValue(systemKey, out float pending))
                    {
                        return;
                    }

                    SendPowerLevelUpdate(systemKey, pending);
                    _lastPowerLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                    _pendingPowerLevelBySystem.Remove(systemKey);
                }
                catch (OperationCanceledException)
                {
                    // Expected during slider drag; latest value remains pending for the next interval.
                }
                finally
                {
                    // The same ownership check as for health: only the still-registered token is
                    // disposed and cleared.
                    if (_powerLevelUpdateCtsBySystem.TryGetValue(systemKey, out var current) && ReferenceEquals(current, cts))
                    {
                        try { cts.Dispose(); } catch (ObjectDisposedException) { }
                        _powerLevelUpdateCtsBySystem.Remove(systemKey);
                    }
                }
            });
        }

        private void SendPowerLevelUpdate(string systemKey, float value)
        {
            Cue.CreateAndExecute("Systems.SetSystemPowerLevel", new { system = systemKey, value }, assignedShip.Id);
        }

        /// <summary>
        /// The pending power value is kept for the next send; only the scheduled task is dropped.
        /// </summary>
        private void CancelPendingPowerLevelUpdate(string systemKey)
        {
            if (!_powerLevelUpdateCtsBySystem.TryGetValue(systemKey, out var cts))
            {
                return;
            }

            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            try { cts.Dispose(); } catch (ObjectDisposedException) { }
            _powerLevelUpdateCtsBySystem.Remove(systemKey);
        }

        /// <summary>
        /// Resets all power throttling state, including last-send times.
        /// </summary>
        private void CancelAllPendingPowerLevelUpdates()
        {
            foreach (var cts in _powerLevelUpdateCtsBySystem.Values)
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                try { cts.Dispose(); } catch (ObjectDisposedException) { }
            }

            _powerLevelUpdateCtsBySystem.Clear();
            _pendingPowerLevelBySystem.Clear();
            _lastPowerLevelSentTimeBySystem.Clear();
        }

        private void OnUserSetReactorTemperature(float value)
        {
            if (_pauseUiNotificationCueExecution) { return; }
            QueueReactorTemperatureUpdate(value);
        }

        /// <summary>
        /// The same throttle as for health, applied to a single value held in fields.
        /// </summary>
        private void QueueReactorTemperatureUpdate(float value)
        {
            _pendingReactorTemperature = value;
            _hasPendingReactorTemperature = true;

            // Until a first send has happened there is no reference time, so this value goes out
            // immediately.
            if (!_hasSentReactorTemperature)
            {
                SendReactorTemperatureUpdate(value);
                _lastReactorTemperatureSentTime = Time.unscaledTime;
                _hasSentReactorTemperature = true;
                _hasPendingReactorTemperature = false;
                return;
            }

            float elapsedMs = (Time.unscaledTime - _lastReactorTemperatureSentTime) * 1000f;
            int remainingMs = Mathf.CeilToInt(ReactorTemperatureUpdateIntervalMs - elapsedMs);
            if (remainingMs <= 0)
            {
                CancelPendingReactorTemperatureUpdate();
                SendReactorTemperatureUpdate(value);
                _lastReactorTemperatureSentTime = Time.unscaledTime;
                _hasPendingReactorTemperature = false;
                return;
            }

            ScheduleTrailingReactorTemperatureUpdate(remainingMs);
        }

        private void ScheduleTrailingReactorTemperatureUpdate(int delayMs)
        {
            CancelPendingReactorTemperatureUpdate();

            var cts = new System.Threading.CancellationTokenSource();
            _reactorTemperatureUpdateCt = cts;
            var token = cts.Token;

            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(delayMs, cancellationToken: token);
                    await UniTask.SwitchToMainThread();
                    token.ThrowIfCancellationRequested();

                    // Cleared by an immediate send that happened after scheduling; in that case
                    // there is nothing left to deliver.
                    if (!_hasPendingReactorTemperature)
                    {
                        return;
                    }

                    SendReactorTemperatureUpdate(_pendingReactorTemperature);
                    _lastReactorTemperatureSentTime = Time.unscaledTime;
                    _hasSentReactorTemperature = true;
                    _hasPendingReactorTemperature = false;
                }
                catch (OperationCanceledException)
                {
                    // Expected during slider drag; latest value remains pending for the next interval.
                }
                finally
                {
                    // Only the task whose token is still current clears the field, so a replaced
                    // task cannot null out its successor's token.
                    if (ReferenceEquals(_reactorTemperatureUpdateCt, cts))
                    {
                        try { cts.Dispose(); } catch (ObjectDisposedException) { }
                        _reactorTemperatureUpdateCt = null;
                    }
                }
            });
        }

        private void SendReactorTemperatureUpdate(float value)
        {
            Cue.CreateAndExecute("Systems.SetReactorTemperature", new { value }, assignedShip.Id);
        }

        /// <summary>
        /// Setting the field to null is what marks "no trailing send scheduled" for the next queue
        /// call and for OnDestroy.
        /// </summary>
        private void CancelPendingReactorTemperatureUpdate()
        {
            if (_reactorTemperatureUpdateCt == null)
            {
                return;
            }

            try { _reactorTemperatureUpdateCt.Cancel(); } catch (ObjectDisposedException) { }
            try { _reactorTemperatureUpdateCt.Dispose(); } catch (ObjectDisposedException) { }
            _reactorTemperatureUpdateCt = null;
        }

        private void OnStealthInstalledChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId) { return; }
            // Shows or hides the whole row by toggling the slider widget's parent. The indexer
            // throws if no "Stealth" entry is configured.
            repairListItems[StealthSystemId].sliderWidget.transform.parent.gameObject.SetActive(value);
        }

        private void OnStealthLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) { return; }
            // A colon is appended to the incoming label, e.g. "Cloak" is shown as "Cloak:".
            repairListItems[StealthSystemId].sliderWidget.SetLabel($"{value}:");
        }

        private void OnHyperdriveLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) { return; }
            // Same label rule as stealth; requires a "Hyperdrive" entry in repairListItems.
            repairListItems[HyperdriveSystemId].sliderWidget.SetLabel($"{value}:");
        }

        /// <summary>
        /// One row of the repair list: a health slider and the reinforce and expose toggles. Awake
        /// wires all three to the row's system key.
        /// </summary>
        [Serializable]
        public class RepairListItem
        {
            public SliderEntryWidget sliderWidget;
            public Toggle reinforceToggle;
            public Toggle exposeToggle;
        }
    }
}
