/*
 * Adds the assigned ship's own controls to StealthUiBase: two toggles, a label field and a
 * detectability slider, each of which sends a "Defense." cue for that ship. Signal handlers copy
 * incoming values back into these controls, and each returns early unless the event's object id
 * matches assignedShip.Id. The overrides check the id before calling the base method, so the base
 * code also skips other ships' events. Awake subscribes after base.Awake, and OnDestroy removes
 * the same handlers after base.OnDestroy.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI;
using VALVATOR.UI.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdStealthUi : StealthUiBase
    {
        [SerializeField] private Toggle stealthToggle;
        [SerializeField] private Toggle hasStealthToggle;
        [SerializeField] private TMP_InputField stealthLabelEntry;
        [SerializeField] private SliderEntryWidget stealthDetectabilitySlider;

        /// <summary>
        /// True only while this class writes a received value into the label field or slider. The
        /// matching change handlers return early while it is set, so a value that came from a
        /// signal is not sent back as a new cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;

        protected override void Awake()
        {
            base.Awake();
            stealthToggle.onValueChanged.AddListener(OnStealthSwitch);
            hasStealthToggle.onValueChanged.AddListener(OnHasStealthSwitch);
            stealthLabelEntry.onEndEdit.AddListener(OnStealthLabelEntryChanged);
            stealthDetectabilitySlider.OnValueChanged += OnStealthDetectabilitySliderChanged;

            Signals.Get<StealthDetectabilityChangedSignal>().AddListener(OnStealthDetectabilityChangedSignal);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            stealthToggle.onValueChanged.RemoveListener(OnStealthSwitch);
            hasStealthToggle.onValueChanged.RemoveListener(OnHasStealthSwitch);
            stealthLabelEntry.onEndEdit.RemoveListener(OnStealthLabelEntryChanged);
            stealthDetectabilitySlider.OnValueChanged -= OnStealthDetectabilitySliderChanged;

            Signals.Get<StealthDetectabilityChangedSignal>().RemoveListener(OnStealthDetectabilityChangedSignal);
        }

        protected override void SetStealth(bool newState)
        {
            base.SetStealth(newState);
            // Brings the toggle in line with the state passed to SetStealth.
            stealthToggle.isOn = newState;
        }

        private void OnHasStealthSwitch(bool newState)
        {
            Cue.CreateAndExecute("Defense.SetHasStealth", new MultipurposeBoolValueCue { value = newState }, assignedShip.Id);
        }

        protected override void OnHasStealthChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId) return;
            base.OnHasStealthChanged(targetObjectId, value);
            hasStealthToggle.isOn = value;
        }

        protected override void OnStealthLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) return;
            base.OnStealthLabelChanged(targetObjectId, value);
            _pauseUiNotificationCueExecution = true;
            stealthLabelEntry.text = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnStealthLabelEntryChanged(string value)
        {
            // This skip happens only while OnStealthLabelChanged fills in the field. Outside that
            // window, every finished edit sends its full text, an empty string included.
            if (_pauseUiNotificationCueExecution) return;
            Cue.CreateAndExecute("Defense.SetStealthLabel", new MultipurposeStringValueCue { value = value }, assignedShip.Id);
        }

        private void OnStealthDetectabilityChangedSignal(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) return;
            _pauseUiNotificationCueExecution = true;
            // The flag is raised around this call too, so the slider handler sends no cue even if
            // the widget raises OnValueChanged here.
            stealthDetectabilitySlider.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnStealthDetectabilitySliderChanged(float value)
        {
            if (_pauseUiNotificationCueExecution) return;
            Cue.CreateAndExecute("Defense.SetStealthDetectability", new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }
    }
}
