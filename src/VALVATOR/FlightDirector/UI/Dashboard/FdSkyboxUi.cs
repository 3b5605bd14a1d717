/*
 * Builds the skybox panel on FdMusicAndSkyboxUiBase and adds exposure and rotation sliders. The
 * overrides below give the base class its resources folder, cue type, change signal and cue
 * payload. Moving a slider sends a cue for the assigned ship. Exposure and rotation signals for
 * that ship move the sliders to match. A single flag, used in both directions, stops a value that
 * came in from a signal from going out again as a new cue.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using UnityEngine;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdSkyboxUi : FdMusicAndSkyboxUiBase
    {
        [Header("Child Class References")]
        [SerializeField] private VALVATOR.UI.SliderEntryWidget exposureWidget;
        [SerializeField] private VALVATOR.UI.SliderEntryWidget rotationWidget;

        /// <summary>
        /// True only while a signal handler is writing a slider value. The slider callbacks check
        /// it and return early, so a value that came from the ship is not echoed back as a cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;

        protected override string ResourcesSubdirectory => "Environments/Skyboxes/";
        protected override string ClassName => nameof(FdSkyboxUi);
        protected override string TargetCueType => "Visuals.SetSkybox";
        protected override deVoid.Utils.ASignal<int, string> TargetSignal => deVoid.Utils.Signals.Get<SkyboxChangedSignal>();
        /// <summary>
        /// Each read builds a new anonymous object that holds the currently selected item under the
        /// key skybox.
        /// </summary>
        protected override object DataObject => new { skybox = SelectedItem };

        protected override void Awake()
        {
            // The base setup runs first. Every subscription added below is removed again in
            // OnDestroy, so the two methods must stay paired.
            base.Awake();
            
            deVoid.Utils.Signals.Get<SkyboxExposureChangedSignal>().AddListener(OnExposureChanged);
            deVoid.Utils.Signals.Get<SkyboxRotationChangedSignal>().AddListener(OnRotationChanged);

            exposureWidget.OnValueChanged += OnExposureValueChanged;
            rotationWidget.OnValueChanged += OnRotationValueChanged;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            deVoid.Utils.Signals.Get<SkyboxExposureChangedSignal>().RemoveListener(OnExposureChanged);
            deVoid.Utils.Signals.Get<SkyboxRotationChangedSignal>().RemoveListener(OnRotationChanged);

            exposureWidget.OnValueChanged -= OnExposureValueChanged;
            rotationWidget.OnValueChanged -= OnRotationValueChanged;
        }

        private void OnExposureChanged(int targetObjectId, float value)
        {
            // Signals carry the id of the ship they concern, and updates for any other ship are
            // ignored.
            if (targetObjectId != assignedShip.Id)
                return;
            
            // The flag is raised around the write, so a value-changed callback that fires during
            // it sends no cue.
            _pauseUiNotificationCueExecution = true;
            exposureWidget.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnRotationChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            rotationWidget.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnExposureValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            // Sends the new exposure as a float cue addressed to the assigned ship. The rotation
            // handler below does the same for rotation.
            Cue.CreateAndExecute("Visuals.SetSkyboxExposure", new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }

        private void OnRotationValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Visuals.SetSkyboxRotation", new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }
    }
}
