/*
 * Turns three helm buttons into scripting cues aimed at the assigned ship. Reorient and boost fire
 * at once, while guidance fires only with the contact the sensors last reported. Init shows or
 * hides each button and sets its cooldown from the module settings. OnEnable and OnDisable pair
 * every subscription, so re-enabling never adds a second listener.
 */
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship.CrewStations.Navigation;

using UnityEngine;

namespace VALVATOR.UI.CrewStations.Navigation
{
    /// <summary>
    /// Helm navigation button group. Tracks the contact selected through
    /// <see cref="NavigationSensors.OnCharacterSelectedEvent"/>; guidance is only sent while a contact
    /// is selected and carries the contact's <see cref="IdentifiableObject.Id"/>.
    /// </summary>
    public class NavigationButtonsUi : MonoBehaviour, INavigationModuleSettingsConsumer
    {
        [SerializeField]
        private AssignedShip assignedShip;
        [SerializeField]
        private NavigationSensors navigationSensors;
        [SerializeField]
        private HexButton guidanceButton;
        [SerializeField]
        private HexButton boostButton;
        [SerializeField]
        private HexButton reorientButton;

        /// <summary>
        /// Last contact reported by the sensor event, and null until the first selection. The event
        /// is unsubscribed while the component is disabled, so selections made then are missed and
        /// the old contact is kept.
        /// </summary>
        private SpawnedObject _selectedObject;

        private void OnEnable()
        {
            guidanceButton.onClick.AddListener(OnGuidanceButtonClicked);
            boostButton.onClick.AddListener(OnBoostButtonClicked);
            reorientButton.onClick.AddListener(OnReorientButtonClicked);

            navigationSensors.OnCharacterSelectedEvent += OnCharacterSelected;
        }

        private void OnDisable()
        {
            guidanceButton.onClick.RemoveListener(OnGuidanceButtonClicked);
            boostButton.onClick.RemoveListener(OnBoostButtonClicked);
            reorientButton.onClick.RemoveListener(OnReorientButtonClicked);

            navigationSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
        }

        public void Init(NavigationModuleSettings settings)
        {
            guidanceButton.gameObject.SetActive(settings.allowGuidance);
            boostButton.gameObject.SetActive(settings.allowBoost);
            reorientButton.gameObject.SetActive(settings.allowReorient);

            guidanceButton.SetCooldown(settings.guidanceCooldown);
            boostButton.SetCooldown(settings.boostCooldown);
            reorientButton.SetCooldown(settings.reorientCooldown);
        }

        /// <summary>
        /// The empty anonymous object means the cue carries no arguments; only the target ship id
        /// says which ship reorients.
        /// </summary>
        private void OnReorientButtonClicked() =>
            Cue.CreateAndExecute("Helm.Reorient", new { }, assignedShip.Id);

        /// <summary>
        /// Boost is only ever sent as true; nothing in this component sends false.
        /// </summary>
        private void OnBoostButtonClicked() =>
            Cue.CreateAndExecute("Helm.SetBoost", new { value = true }, assignedShip.Id);

        private void OnGuidanceButtonClicked()
        {
            // With no contact selected, or after a null selection was reported, the click is
            // dropped and no cue is sent.
            if (_selectedObject == null)
            {
                return;
            }

            Cue.CreateAndExecute("Helm.ShowGuidance", new { value = _selectedObject.Id }, assignedShip.Id);
        }

        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            _selectedObject = selectedObject;
        }
    }
}
