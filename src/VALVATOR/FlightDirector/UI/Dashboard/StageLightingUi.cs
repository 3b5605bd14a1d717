/*
 * Keeps the stage-light intensity slider and the X/Y/Z rotation fields in step with the assigned
 * ship's stage light in both directions. User edits execute cues aimed at the ship. Change signals
 * for the same ship id write into the widgets without notify, and a shared flag is raised
 * meanwhile so no cue is sent back from that write. Listeners are attached only while the
 * component is enabled.
 */
using VALVATOR.Scripting;
using VALVATOR.CoreTypes;
using VALVATOR.UI;
using deVoid.Utils;
using UnityEngine;
using TMPro;
using VALVATOR.CoreTypes.Messaging;
using System.Globalization;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class StageLightingUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;

        [SerializeField] private SliderEntryWidget intensityWidget;
        [SerializeField] private TMP_InputField xInputField;
        [SerializeField] private TMP_InputField yInputField;
        [SerializeField] private TMP_InputField zInputField;
        /// <summary>
        /// Displayed rotations use this format in the current culture. With "F0", 12.6 shows as
        /// "13".
        /// </summary>
        [SerializeField] private string rotationFormat = "F0";

        /// <summary>
        /// The flag is true only while an incoming signal is writing into the widgets.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;

        private void OnEnable()
        {
            intensityWidget.OnValueChanged += OnIntensityValueChanged;
            xInputField.onEndEdit.AddListener(OnRotationValueChanged);
            yInputField.onEndEdit.AddListener(OnRotationValueChanged);
            zInputField.onEndEdit.AddListener(OnRotationValueChanged);
            Signals.Get<StageLightIntensityChangedSignal>().AddListener(OnSetLightIntensity);
            Signals.Get<StageLightRotationChangedSignal>().AddListener(OnSetLightRotation);
        }

        private void OnDisable()
        {
            intensityWidget.OnValueChanged -= OnIntensityValueChanged;
            xInputField.onEndEdit.RemoveListener(OnRotationValueChanged);
            yInputField.onEndEdit.RemoveListener(OnRotationValueChanged);
            zInputField.onEndEdit.RemoveListener(OnRotationValueChanged);
            Signals.Get<StageLightIntensityChangedSignal>().RemoveListener(OnSetLightIntensity);
            Signals.Get<StageLightRotationChangedSignal>().RemoveListener(OnSetLightRotation);
        }

        private void OnSetLightIntensity(int targetObjectId, float newValue)
        {
            // Signals for other ships are ignored, so several panels can share the same signals.
            if (assignedShip.Id != targetObjectId)
                return;

            // The flag covers the write in case a callback still fires during it. Without it, the
            // widget could send the same value straight back as a new cue.
            _pauseUiNotificationCueExecution = true;
            intensityWidget.SetValueWithoutNotify(newValue);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnIntensityValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // The slider value is sent as a single parameter named value.
            Cue.CreateAndExecute("Visuals.SetStageLightIntensity", new { value }, assignedShip.Id);
        }

        private void OnSetLightRotation(int targetObjectId, Vector3 newValue)
        {
            if (assignedShip.Id != targetObjectId)
                return;

            _pauseUiNotificationCueExecution = true;
            xInputField.SetTextWithoutNotify(newValue.x.ToString(rotationFormat, CultureInfo.CurrentCulture));
            yInputField.SetTextWithoutNotify(newValue.y.ToString(rotationFormat, CultureInfo.CurrentCulture));
            zInputField.SetTextWithoutNotify(newValue.z.ToString(rotationFormat, CultureInfo.CurrentCulture));
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// The edited string is ignored. All three fields are re-read, so changing one axis sends
        /// the full rotation.
        /// </summary>
        private void OnRotationValueChanged(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // Current culture is tried first, then invariant culture with thousands separators. In
            // a culture with a comma decimal, "1.5" fails the first parse and is read as 1.5 by
            // the second.
            if (!(float.TryParse(xInputField.text, NumberStyles.Float, CultureInfo.CurrentCulture, out var x) ||
                 float.TryParse(xInputField.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x)))
                return;

            if (!(float.TryParse(yInputField.text, NumberStyles.Float, CultureInfo.CurrentCulture, out var y) ||
                 float.TryParse(yInputField.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y)))
                return;

            // If any one axis fails both parses, nothing is sent and the fields keep their text.
            if (!(float.TryParse(zInputField.text, NumberStyles.Float, CultureInfo.CurrentCulture, out var z) ||
                 float.TryParse(zInputField.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out z)))
                return;

            var position = new { x, y, z };
            // Sent as one parameter named value, holding x, y and z.
            Cue.CreateAndExecute("Visuals.SetStageLightRotation", new { value = position }, assignedShip.Id);
        }
    }
}
