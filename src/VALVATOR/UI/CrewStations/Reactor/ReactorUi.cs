/*
 * Drives the reactor station panel from ship signals and sends the crew's power slider changes
 * back as cues. Every signal handler drops events whose target id is not the assigned ship.
 * Accepted events update the temperature target, system power and health, the blowout state and
 * the labels. Update eases the gauge toward the target temperature each frame, adds noise and
 * raises warnings at a limited rate. UpdateCore sets core particle brightness from the average
 * power, capped by reactor health. Slider moves pass through a per-system throttle that sends a
 * cue immediately or once per 500 ms window, plus one trailing cue that carries the final value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using AYellowpaper.SerializedCollections;

using Cysharp.Threading.Tasks;

using deVoid.Utils;

using VALVATOR.Audio;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;

using EditorAttributes;

using TMPro;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Reactor
{
    // ReSharper disable once ClassNeverInstantiated.Global - Init() method called externally via interface
    public class ReactorUi : MonoBehaviour, IReactorModuleSettingsConsumer
    {
        [SerializeField]
        private AssignedShip assignedShip;
        [SerializeField]
        private StationModuleCanvasUi moduleCanvasUi;
        /// <summary>
        /// UpdateCore rewrites each particle system's maximum start colour alpha as defaultAlpha
        /// times the core output.
        /// </summary>
        [Header("Core")]
        [SerializeField]
        private CoreParticle[] coreParticles;
        [Header("Temperature Gauge")]
        [SerializeField, Range(0f, 100f), ReadOnly]
        private float temperature;
        /// <summary>
        /// Once a health signal arrives this holds a 0-1 fraction. The starting 100 exceeds any
        /// average of 0-1 power values, so until then Mathf.Min in UpdateCore returns the power
        /// average alone.
        /// </summary>
        [SerializeField, ReadOnly]
        private float reactorHealthPercent = 100f;
        [SerializeField]
        private Transform temperatureGauge;
        [SerializeField]
        private GameObject defaultTemperatureLabel;
        [SerializeField]
        private GameObject warningTemperatureLabel;
        /// <summary>
        /// Compared against the smoothed temperature, not the target, so the label flips and
        /// warnings start only once the gauge has eased past it.
        /// </summary>
        [SerializeField]
        private int temperatureWarningThreshold = 90;
        [SerializeField]
        private float minAngle = -7;
        [SerializeField]
        private float maxAngle = -270f;
        [SerializeField]
        private float noiseSpeed = 10f;
        [SerializeField]
        private float noiseMagnitude = 10f;
        /// <summary>
        /// Seconds between repeated warnings while the temperature stays at or above the threshold.
        /// </summary>
        [SerializeField]
        private float warningCooldown = 10f;
        [SerializeField]
        private float smoothSpeed = 20f;

        /// <summary>
        /// Keyed by system id. Each entry's id must equal its key, because slider handlers look
        /// entries up by id while power signals look them up by key. Stealth and Hyperdrive entries
        /// must exist, since their label and install handlers use the indexer, which throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        [Header("Power Levels")]
        [SerializeField]
        private SerializedDictionary<string, PoweredSystem> poweredSystems = new();

        [Header("Blowout")]
        [SerializeField]
        private ParticleSystem blowoutEffect;
        [SerializeField]
        private Image reactorImage;
        [SerializeField]
        private Color defaultReactorColor = Color.white;
        [SerializeField]
        private Color blownOutReactorColor = Color.red;
        [SerializeField]
        private GameObject countdownContainer;
        [SerializeField]
        private TextMeshProUGUI countdownLabel;
        [SerializeField]
        private TextMeshProUGUI countdownText;
        /// <summary>
        /// Shown upper-cased in front of "IN:" in the countdown label; the blowout name signal
        /// replaces it.
        /// </summary>
        [SerializeField, ReadOnly]
        private string blowoutName = "Blowout";
        [SerializeField, ReadOnly]
        private bool showWarning;
        [SerializeField, ReadOnly]
        private bool blownOut;
        /// <summary>
        /// Time.time of the last warning. Because it starts at 0, the first warning cannot fire
        /// until Time.time exceeds warningCooldown.
        /// </summary>
        private float _lastWarningTime;
        /// <summary>
        /// Clamped 0-100 value from the last temperature signal; temperature eases toward it each
        /// frame.
        /// </summary>
        private float _targetTemperature;

        /// <summary>
        /// Set while a power signal writes a slider value. Assigning Slider.value raises
        /// onValueChanged synchronously, and without this flag the ship's own value would be sent
        /// back as a user cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;

        /// <summary>
        /// One powered system as wired in the inspector: its slider, an offline marker, and the
        /// last power value received from the ship.
        /// </summary>
        [Serializable]
        private class PoweredSystem
        {
            public string id;
            public string displayName;
            public LabeledPercentSlider labeledSlider;
            public GameObject offlineIndicator;

            /// <summary>
            /// Written only by SystemPowerPercentChanged; user slider moves leave it alone, so
            /// UpdateCore reflects received power, not pending requests.
            /// </summary>
            public float percent;

            public void SetInstalled(bool installed) => labeledSlider.gameObject.SetActive(installed);

            public void SetLabel(string label) => labeledSlider.SetLabel(label);

            public void SetOffline(bool offline) => offlineIndicator.SetActive(offline);
        }

        [Serializable]
        public class CoreParticle
        {
            public ParticleSystem particles;
            public float defaultAlpha;
        }

        private const string ReactorSystemId = "Reactor";
        private const string StealthSystemId = "Stealth";
        private const string HyperdriveSystemId = "Hyperdrive";

        /// <summary>
        /// Keeps the exact delegate added to each slider so OnDestroy can remove it; a freshly
        /// created lambda would not match the registered one.
        /// </summary>
        private readonly Dictionary<string, UnityAction<float>> _powerLevelChangedHandlersBySystem = new();

        private void Awake()
        {
            // Subscribed in Awake and removed in OnDestroy rather than on enable and disable, so
            // signals keep updating the panel while it is inactive.
            Signals.Get<SystemHealthPercentChangedSignal>()
                .AddListener(OnSystemHealthPercentChanged);
            Signals.Get<SystemPowerPercentChangedSignal>()
                .AddListener(OnSystemPowerPercentChanged);
            Signals.Get<ReactorTemperatureChangedSignal>()
                .AddListener(OnReactorTemperatureChanged);
            Signals.Get<ReactorBlowoutChangedSignal>()
                .AddListener(OnBlowoutChanged);
            Signals.Get<ReactorShowBlowoutWarningChangedSignal>()
                .AddListener(OnShowBlowoutWarningChanged);
            Signals.Get<ReactorBlowoutWarningSecondsChangedSignal>()
                .AddListener(OnBlowoutWarningSecondsChanged);
            Signals.Get<ReactorBlowoutNameChangedSignal>()
                .AddListener(OnBlowoutNameChanged);
            Signals.Get<StealthLabelChangedSignal>()
                .AddListener(OnStealthLabelChanged);
            Signals.Get<HasStealthChangedSignal>()
                .AddListener(OnStealthInstalledChanged);
            Signals.Get<HyperdriveLabelChangedSignal>()
                .AddListener(OnHyperdriveLabelChanged);

            foreach (var system in poweredSystems.Values)
            {
                // Copied into a local so each lambda captures its own system's id.
                var systemId = system.id;
                UnityAction<float> handler = value =>
                {
                    // The slider value is scaled by 100 before queueing, so a slider at 0.4 is
                    // sent as 40.
                    OnUserSetPowerLevel(systemId, value * 100f);
                };

                _powerLevelChangedHandlersBySystem[systemId] = handler;
                system.labeledSlider.Slider.onValueChanged.AddListener(handler);
            }
        }

        private void OnDestroy()
        {
            Signals.Get<SystemHealthPercentChangedSignal>()
                .RemoveListener(OnSystemHealthPercentChanged);
            Signals.Get<SystemPowerPercentChangedSignal>()
                .RemoveListener(OnSystemPowerPercentChanged);
            Signals.Get<ReactorTemperatureChangedSignal>()
                .RemoveListener(OnReactorTemperatureChanged);
            Signals.Get<ReactorBlowoutChangedSignal>()
                .RemoveListener(OnBlowoutChanged);
            Signals.Get<ReactorShowBlowoutWarningChangedSignal>()
                .RemoveListener(OnShowBlowoutWarningChanged);
            Signals.Get<ReactorBlowoutWarningSecondsChangedSignal>()
                .RemoveListener(OnBlowoutWarningSecondsChanged);
            Signals.Get<ReactorBlowoutNameChangedSignal>()
                .RemoveListener(OnBlowoutNameChanged);
            Signals.Get<StealthLabelChangedSignal>()
                .RemoveListener(OnStealthLabelChanged);
            Signals.Get<HasStealthChangedSignal>()
                .RemoveListener(OnStealthInstalledChanged);
            Signals.Get<HyperdriveLabelChangedSignal>()
                .RemoveListener(OnHyperdriveLabelChanged);

            foreach (var system in poweredSystems.Values)
            {
                if (_powerLevelChangedHandlersBySystem.TryGetValue(system.id, out var handler))
                {
                    system.labeledSlider.Slider.onValueChanged.RemoveListener(handler);
                }
            }

            // Cancelling every scheduled send here keeps trailing cues from firing after the
            // component is destroyed.
            _powerLevelChangedHandlersBySystem.Clear();
            CancelAllPendingPowerLevelUpdates();
        }

        public void Init(ReactorModuleSettings settings)
        {
            foreach (var system in poweredSystems.Values)
            {
                // Labels come only from each entry's displayName, upper-cased with the current
                // culture. UpdateCore then applies whatever power values are already stored.
                system.labeledSlider.SetLabel(system.displayName.ToUpper());
            }

            UpdateCore();
        }

        private void Update()
        {
            UpdateTemperature();
            NoisyGauge();
        }

        private void OnReactorTemperatureChanged(int targetObjectId, float newTemperature)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Out-of-range readings are clamped, so 130 becomes 100 and -5 becomes 0, and the
            // gauge never turns past its end angles.
            _targetTemperature = Mathf.Clamp(newTemperature, 0f, 100f);
        }

        private void UpdateTemperature()
        {
            // Mathf.Lerp clamps its factor to 1, so each frame closes a fixed share of the gap.
            // With smoothSpeed 20 at 60 fps the factor is about 0.33, and from 0 toward a target
            // of 90 the gauge reads about 30 after one frame.
            temperature = Mathf.Lerp(temperature, _targetTemperature, Time.deltaTime * smoothSpeed);

            defaultTemperatureLabel.SetActive(temperature < temperatureWarningThreshold);
            warningTemperatureLabel.SetActive(temperature >= temperatureWarningThreshold);

            // Checked every frame, so while the temperature stays high a warning repeats every
            // warningCooldown seconds.
            if (temperature >= temperatureWarningThreshold && Time.time > _lastWarningTime + warningCooldown)
            {
                HighTemperatureWarning();
            }
        }

        [ContextMenu("Trigger High Temperature Warning")]
        private void HighTemperatureWarning()
        {
            // Flags this module's tab for attention and plays the temperature warning sound. The
            // time is stored afterwards, which starts the cooldown.
            Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>().Dispatch(moduleCanvasUi.ModuleIndex);
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>()
                .Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.WarningTemperature);
            _lastWarningTime = Time.time;
        }

        private void NoisyGauge()
        {
            // Maps 0-100 onto 0-1. With the default angles, temperature 50 gives 0.5 and a base
            // angle of -7 + (-263 × 0.5) = -138.5 degrees.
            var interpolation = Mathf.InverseLerp(0f, 100f, temperature);
            // The noise scrolls faster as the reactor heats, from 1 at temperature 0 up to the
            // field's noiseSpeed at 100; this local shadows the field.
            var noiseSpeed = Mathf.Lerp(1f, this.noiseSpeed, interpolation);
            // Perlin noise adds an offset of roughly 0 to noiseMagnitude degrees; a blown-out
            // reactor shows a still needle.
            var noise = blownOut
                ? 0f
                : (Mathf.PerlinNoise(0f, Time.time * noiseSpeed) * noiseMagnitude);

            var angle = Mathf.Lerp(minAngle, maxAngle, interpolation) + noise;
            temperatureGauge.localEulerAngles = Vector3.forward * angle;
        }

        private void OnSystemPowerPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            if (!poweredSystems.TryGetValue(systemKey, out var poweredSystem))
            {
                return;
            }

            // The flag brackets the slider write, so the synchronous onValueChanged callback
            // returns early in OnUserSetPowerLevel and no cue goes out.
            _pauseUiNotificationCueExecution = true;
            poweredSystem.labeledSlider.Slider.value = value;
            poweredSystem.percent = value;
            // Values under 0.25 show the offline marker.
            poweredSystem.SetOffline(value < 0.25f);
            _pauseUiNotificationCueExecution = false;
            UpdateCore();
        }

        private void OnUserSetPowerLevel(string systemKey, float value)
        {
            if (_pauseUiNotificationCueExecution)
            {
                return;
            }
            // Divides the scaled value back to slider units, so the same 0.25 cut-off applies as
            // for incoming power: 20 becomes 0.2 and shows offline. The marker updates at once
            // even when the cue itself waits in the throttle.
            poweredSystems[systemKey].SetOffline(value * 0.01 < 0.25);
            QueuePowerLevelUpdate(systemKey, value);
        }

        /// <summary>
        /// Minimum spacing between two sends for one system. It is measured in unscaled time, so
        /// pausing or slowing the game does not stretch it.
        /// </summary>
        private const int PowerLevelUpdateIntervalMs = 500;
        /// <summary>
        /// Per-system throttle state: the token source for a scheduled trailing send, the newest
        /// unsent value, and the unscaled time of the last send.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _powerLevelUpdateCtsBySystem = new();
        private readonly Dictionary<string, float> _pendingPowerLevelBySystem = new();
        private readonly Dictionary<string, float> _lastPowerLevelSentTimeBySystem = new();

        private void QueuePowerLevelUpdate(string systemKey, float value)
        {
            // Stored first, so a trailing send that is already scheduled picks up this newer
            // value.
            _pendingPowerLevelBySystem[systemKey] = value;

            // First emission uses the slider's current value and starts the throttle window.
            if (!_lastPowerLevelSentTimeBySystem.TryGetValue(systemKey, out var lastSentTime))
            {
                SendPowerLevelUpdate(systemKey, value);
                _lastPowerLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                _pendingPowerLevelBySystem.Remove(systemKey);
                return;
            }

            // Example: a last send at 1.0 s and a change at 1.2 s give elapsed 200 and remaining
            // 300, so the value waits. A change at 1.6 s gives remaining -100 and is sent at once.
            var elapsedMs = (Time.unscaledTime - lastSentTime) * 1000f;
            var remainingMs = Mathf.CeilToInt(PowerLevelUpdateIntervalMs - elapsedMs);
            if (remainingMs <= 0)
            {
                // A trailing send still waiting is cancelled so it cannot follow this direct send
                // with a duplicate.
                CancelPendingPowerLevelUpdate(systemKey);
                SendPowerLevelUpdate(systemKey, value);
                _lastPowerLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                _pendingPowerLevelBySystem.Remove(systemKey);
                return;
            }

            // Trailing emission to force one final "stop" update.
            ScheduleTrailingPowerLevelUpdate(systemKey, remainingMs);
        }

        private void ScheduleTrailingPowerLevelUpdate(string systemKey, int delayMs)
        {
            // Each schedule replaces the previous one, so a burst of changes inside one window
            // yields a single trailing cue with the latest pending value.
            CancelPendingPowerLevelUpdate(systemKey);

            var cts = new CancellationTokenSource();
            _powerLevelUpdateCtsBySystem[systemKey] = cts;
            var token = cts.Token;

            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(delayMs, cancellationToken: token);
                    // Resumes on Unity's main thread before touching Time and the dictionaries.
                    await UniTask.SwitchToMainThread();

                    // Catches a cancel that arrived after the delay finished but before the switch
                    // completed.
                    token.ThrowIfCancellationRequested();

                    // If a direct send happened in the meantime, the pending value was removed and
                    // nothing is sent.
                    if (!_pendingPowerLevelBySystem.TryGetValue(systemKey, out var latest))
                    {
                        return;
                    }

                    SendPowerLevelUpdate(systemKey, latest);
                    _lastPowerLevelSentTimeBySystem[systemKey] = Time.unscaledTime;
                    _pendingPowerLevelBySystem.Remove(systemKey);
                }
                catch (OperationCanceledException)
                {
                    // expected when superseded by a newer slider change or teardown
                }
                finally
                {
                    // Only the task whose source is still current removes it.
                    // CancelPendingPowerLevelUpdate already disposed and removed a superseded
                    // source, and a newer source under the same key must stay.
                    if (_powerLevelUpdateCtsBySystem.TryGetValue(systemKey, out var current) && current == cts)
                    {
                        try
                        {
                            cts.Dispose();
                        }
                        catch (ObjectDisposedException)
                        {
                            // ignore
                        }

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
        /// Cancelling before disposing makes the waiting delay throw OperationCanceledException;
        /// both calls tolerate a source that is already disposed.
        /// </summary>
        private void CancelPendingPowerLevelUpdate(string systemKey)
        {
            if (!_powerLevelUpdateCtsBySystem.TryGetValue(systemKey, out var cts))
            {
                return;
            }

            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }

            try
            {
                cts.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }

            _powerLevelUpdateCtsBySystem.Remove(systemKey);
        }

        private void CancelAllPendingPowerLevelUpdates()
        {
            foreach (var cts in _powerLevelUpdateCtsBySystem.Values)
            {
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // ignore
                }

                try
                {
                    cts.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // ignore
                }
            }

            // Clearing the send times means a later slider move counts as a first emission and is
            // sent at once.
            _powerLevelUpdateCtsBySystem.Clear();
            _pendingPowerLevelBySystem.Clear();
            _lastPowerLevelSentTimeBySystem.Clear();
        }

        [ContextMenu("Update Core")]
        private void UpdateCore()
        {
            // Output is the average stored power capped by reactor health. Powers 0.5, 1 and 0
            // average 0.5, and a health of 0.8 leaves 0.5 in place.
            var totalEnergyOutput = Mathf.Min(NormalizedTotalEnergyOutput(), reactorHealthPercent);

            foreach (var coreParticle in coreParticles)
            {
                var main = coreParticle.particles.main;
                var startColor = main.startColor;

                // Only colorMax's alpha changes; the colour channels and colorMin keep their
                // inspector values. The main module and startColor are structs, so the colour is
                // edited on a copy and assigned back.
                var color = startColor.colorMax;
                // With defaultAlpha 0.6 and output 0.5 the alpha becomes 0.3; zero output makes
                // this colour fully transparent.
                color.a = coreParticle.defaultAlpha * totalEnergyOutput;
                startColor.colorMax = color;

                main.startColor = startColor;
            }
        }

        private float NormalizedTotalEnergyOutput()
        {
            var total = 0f;
            foreach (var key in poweredSystems.Keys)
            {
                if (poweredSystems.TryGetValue(key, out var system))
                {
                    total += system.percent;
                }
            }

            var count = poweredSystems.Count;
            // An empty dictionary returns 0 instead of dividing by zero, which leaves the core
            // dark.
            if (count <= 0)
            {
                return 0f;
            }

            return total / count;
        }

        private void OnSystemHealthPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Only the reactor's own health caps the core; health signals for other systems are
            // ignored here.
            if (systemKey != ReactorSystemId)
            {
                return;
            }

            // Clamped to 0-1, so 1.3 becomes 1.
            reactorHealthPercent = Mathf.Clamp01(value);
            UpdateCore();
        }

        private void OnBlowoutChanged(int targetObjectId, bool value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            blownOut = value;
            // Blowout locks every power slider and tints the reactor image; clearing it restores
            // both.
            reactorImage.color = value ? blownOutReactorColor : defaultReactorColor;

            foreach (var system in poweredSystems.Values)
            {
                system.labeledSlider.Slider.interactable = !value;
            }

            // The countdown shows only while a warning is active and the reactor has not yet blown
            // out.
            UpdateWarning();

            if (value)
            {
                // The burst plays on every true signal, not only when the state changes from
                // false.
                PlayBlowoutEffect();
            }
        }

        private void OnShowBlowoutWarningChanged(int targetObjectId, bool value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            showWarning = value;
            UpdateWarning();
        }

        private void UpdateWarning()
        {
            countdownContainer.SetActive(showWarning && !blownOut);
        }

        private void OnBlowoutWarningSecondsChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Ensure we don't show negative seconds.
            value = Mathf.Max(value, 0f);

            // The label is rebuilt on each tick, so it always carries the latest blowout name.
            countdownLabel.SetText(blowoutName.ToUpper() + " IN:");
            var countdownTime = TimeSpan.FromSeconds(value);
            // mm is only the minutes component, so 3725 seconds (1 h 2 min 5 s) displays as 02:05,
            // and fractional seconds are not shown.
            countdownText.SetText(countdownTime.ToString(@"mm\:ss", CultureInfo.InvariantCulture));
        }

        private void OnBlowoutNameChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            blowoutName = value;

            // Re-apply the label with the new name even if no new seconds event arrives.
            countdownLabel.SetText(blowoutName.ToUpper() + " IN:");
        }

        [Button]
        private void PlayBlowoutEffect()
        {
            blowoutEffect.Play();
        }

        private void OnStealthLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            poweredSystems[StealthSystemId].SetLabel(value.ToUpper(CultureInfo.CurrentCulture));
        }

        private void OnStealthInstalledChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // Shows or hides the Stealth slider's game object; only that object's active state
            // changes.
            poweredSystems[StealthSystemId].SetInstalled(value);
        }

        private void OnHyperdriveLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            poweredSystems[HyperdriveSystemId].SetLabel(value.ToUpper(CultureInfo.CurrentCulture));
        }
    }
}
