/*
 * Adds flight-director controls on top of the shared shields panel: a shield on/off toggle, an
 * equalize button shown only while shields are up, and a damage multiplier slider. Slider moves
 * become DefenseSetDamageMultiplier cues for the assigned ship. They are throttled so the first
 * value goes out at once and later ones at most every 200 ms, with the newest value sent as a
 * trailing update. Incoming DamageMultiplierChangedSignal values for that ship are written back to
 * the slider under a pause flag so they are not re-sent.
 */
using System;
using System.Threading;
using VALVATOR.CoreTypes.Messaging;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using VALVATOR.UI;
using VALVATOR.UI.Shared;
using deVoid.Utils;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdShieldsUi : ShieldsUiBase
    {
        [SerializeField] private Toggle shieldToggle;
        [SerializeField] private Button equalizeButton;
        [SerializeField] private MonoBehaviorEventUtility monoBehaviorEventUtility;
        [SerializeField] private SliderEntryWidget damageMultiplierSlider;
        
        /// <summary>
        /// True only while OnDamageMultiplierChanged writes a received value into the slider, so
        /// the slider handler does not queue it as a new update.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        
        private Action<float> _damageMultiplierChangedHandler;
        /// <summary>
        /// Token for the single trailing send that may be waiting, or null when none is scheduled.
        /// Only the most recent schedule owns it.
        /// </summary>
        private CancellationTokenSource _damageMultiplierUpdateCt;
        
        /// <summary>
        /// Latest slider value not yet sent. The trailing send reads this field, so it sends the
        /// newest value rather than the one it was scheduled with.
        /// </summary>
        private float _pendingDamageMultiplier;
        private bool _hasPendingDamageMultiplier;
        
        /// <summary>
        /// Set after the first send and never cleared, so only the first slider move in this
        /// component's lifetime bypasses the throttle.
        /// </summary>
        private bool _hasSentDamageMultiplier;
        private float _lastDamageMultiplierSentTime;
        
        private const int DamageMultiplierUpdateIntervalMs = 200;

        protected override void Awake()
        {
            base.Awake();
            
            shieldToggle.onValueChanged.AddListener(OnShieldSwitch);
            equalizeButton.onClick.AddListener(OnEqualizeButtonClicked);

            monoBehaviorEventUtility.onStart.AddListener(FetchShipImage);
            
            damageMultiplierSlider.OnValueChanged += OnDamageMultiplierSliderValueChanged;
            Signals.Get<DamageMultiplierChangedSignal>().AddListener(OnDamageMultiplierChanged);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            shieldToggle.onValueChanged.RemoveListener(OnShieldSwitch);
            equalizeButton.onClick.RemoveListener(OnEqualizeButtonClicked);

            monoBehaviorEventUtility.onStart.RemoveListener(FetchShipImage);
            
            damageMultiplierSlider.OnValueChanged -= OnDamageMultiplierSliderValueChanged;
            Signals.Get<DamageMultiplierChangedSignal>().RemoveListener(OnDamageMultiplierChanged);
            
            CancelPendingDamageMultiplierUpdate();
        }

        /// <summary>
        /// Keeps the toggle and equalize button in step with the shield state set by the base
        /// class. The equalize button is hidden whenever shields are off.
        /// </summary>
        protected override void SetShields(bool newState, bool fastForward = false)
        {
            base.SetShields(newState, fastForward);
            
            shieldToggle.isOn = newState;
            equalizeButton.gameObject.SetActive(newState);
        }

        private void OnDamageMultiplierChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            
            damageMultiplierSlider.SetValueWithoutNotify(value);
            
            _pauseUiNotificationCueExecution = false;
        }

        private void OnDamageMultiplierSliderValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            QueueDamageMultiplierUpdate(value);
        }
        
        private void QueueDamageMultiplierUpdate(float value)
        {
            _pendingDamageMultiplier = value;
            _hasPendingDamageMultiplier = true;

            // if we never sent one, send immediately
            if (!_hasSentDamageMultiplier)
            {
                SendDamageMultiplierUpdate(value);

                _lastDamageMultiplierSentTime = Time.unscaledTime;
                _hasSentDamageMultiplier = true;
                
                _hasPendingDamageMultiplier = false;
                return;
            }

            // otherwise do we send it now?
            float elapsedMs = (Time.unscaledTime - _lastDamageMultiplierSentTime) * 1000f;
            
            // Despite its name, this holds the time still to wait. Example: a last send at 10.00 s
            // and a new value at 10.05 s give 50 ms elapsed and 150 ms remaining, so a trailing
            // send is scheduled; a value at 10.25 s gives -50 and is sent now.
            int timeSinceLastMs = Mathf.CeilToInt(DamageMultiplierUpdateIntervalMs - elapsedMs);
            
            // time to send it
            if (timeSinceLastMs <= 0)
            {
                // Drops any scheduled trailing send so it cannot follow this one with an older
                // pending value.
                CancelPendingDamageMultiplierUpdate();
                SendDamageMultiplierUpdate(value);

                _lastDamageMultiplierSentTime = Time.unscaledTime;
                _hasPendingDamageMultiplier = false;
                return;
            }

            ScheduleTrailingDamageMultiplierUpdate(timeSinceLastMs);
        }
        
        /// <summary>
        /// Replaces any earlier scheduled send with one for the pending value after delayMs, so a
        /// burst of slider moves produces a single trailing cue.
        /// </summary>
        private void ScheduleTrailingDamageMultiplierUpdate(int delayMs)
        {
            CancelPendingDamageMultiplierUpdate();

            var cts = new CancellationTokenSource();
            _damageMultiplierUpdateCt = cts;
            var token = cts.Token;

            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(delayMs, cancellationToken: token);
                    // Returns to the main thread before touching Unity state and sending the cue.
                    // The token is checked again because a cancel can land during the switch.
                    await UniTask.SwitchToMainThread();

                    token.ThrowIfCancellationRequested();

                    if (!_hasPendingDamageMultiplier)
                        return;

                    SendDamageMultiplierUpdate(_pendingDamageMultiplier);

                    _lastDamageMultiplierSentTime = Time.unscaledTime;
                    _hasSentDamageMultiplier = true;
                    _hasPendingDamageMultiplier = false;
                }
                catch (OperationCanceledException)
                {
                    // normal when a new slider move cancels the pending send
                }
                finally
                {
                    // Disposes only if no newer schedule or cancel has replaced the field.
                    // Otherwise CancelPendingDamageMultiplierUpdate has already disposed this
                    // source.
                    if (_damageMultiplierUpdateCt == cts)
                    {
                        try { cts.Dispose(); } catch (ObjectDisposedException) { }
                        _damageMultiplierUpdateCt = null;
                    }
                }
            });
        }

        private void SendDamageMultiplierUpdate(float value)
        {
            Cue.CreateAndExecute(CueType.DefenseSetDamageMultiplier, new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }

        /// <summary>
        /// Cancels and disposes the current token and clears the field. OnDestroy also calls it, so
        /// no cue is sent after the panel is gone.
        /// </summary>
        private void CancelPendingDamageMultiplierUpdate()
        {
            if (_damageMultiplierUpdateCt == null)
                return;

            try { _damageMultiplierUpdateCt.Cancel(); }
            catch (ObjectDisposedException) { }

            try { _damageMultiplierUpdateCt.Dispose(); }
            catch (ObjectDisposedException) { }

            _damageMultiplierUpdateCt = null;
        }
    }
}
