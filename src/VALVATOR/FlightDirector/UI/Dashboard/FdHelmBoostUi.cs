/*
 * Drives the helm boost for the assigned ship. Flipping the toggle sends a SetBoost cue carrying
 * the slider's current duration, and a BoostingChangedSignal for this ship updates the toggle.
 * Listeners exist only between OnEnable and OnDisable, so boost changes are not mirrored while the
 * object is disabled.
 */
#nullable enable

using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdHelmBoostUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Toggle boostToggle;
        [SerializeField] private Slider durationSlider;

        private void OnEnable()
        {
            boostToggle.onValueChanged.AddListener(OnBoostToggleChanged);
            Signals.Get<BoostingChangedSignal>().AddListener(OnBoostChangedFromSignal);
        }

        private void OnDisable()
        {
            boostToggle.onValueChanged.RemoveListener(OnBoostToggleChanged);
            Signals.Get<BoostingChangedSignal>().RemoveListener(OnBoostChangedFromSignal);
        }

        private void OnBoostToggleChanged(bool value)
        {
            // The duration is read when the toggle changes; moving the slider afterwards sends
            // nothing.
            Cue.CreateAndExecute("Helm.SetBoost", new
            {
                value,
                duration = durationSlider.value,
            }, assignedShip.Id);
        }

        private void OnBoostChangedFromSignal(int targetId, bool value)
        {
            if (assignedShip.Id != targetId) return;
            // SetIsOnWithoutNotify skips onValueChanged, so the incoming state is not sent back as
            // another SetBoost cue.
            boostToggle.SetIsOnWithoutNotify(value);
        }
    }
}
