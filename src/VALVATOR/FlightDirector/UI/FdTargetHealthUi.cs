/*
 * Shows and edits health, shields, regen and damage absorption for whatever the FdSensors panel
 * has selected. OnCharacterSelected chooses between the single-selection and multi-selection
 * containers from the selection count. For one object, UpdateSingleSelection copies its
 * NpcHealthState into the sliders and toggles. User edits then go out as cues addressed to
 * fdSensors.SelectedObject's Id. A shared pause flag stops that programmatic refresh from being
 * echoed back as cues.
 */
using VALVATOR;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.UI;
using EditorAttributes;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class FdTargetHealthUi : MonoBehaviour
    {
        // ====================================
        // Inspector
        // ====================================
        [SerializeField] private FdSensors fdSensors;
        [Header("Single Selection")]
        [SerializeField] private GameObject singleSelectContainer;
        /// <summary>
        /// Written through SafeSetValue during refresh; its OnValueChanged event drives the
        /// SetHealth cue.
        /// </summary>
        [SerializeField] private CycleProtectedSlider healthSlider;
        [SerializeField] private CycleProtectedSlider shieldsSlider;
        [SerializeField] private Toggle healthRegenToggle;
        [SerializeField] private Toggle shieldsRegenToggle;
        [SerializeField] private Toggle damageAbsorptionToggle;

        [Header("Multi Selection")]
        [SerializeField] private GameObject multiSelectContainer;

        // ====================================
        // Private Variable Declarations
        // ====================================
        private bool _pauseUiNotificationCueExecution;

        // ====================================
        // Monobehaviour Event Functions
        // ====================================
        private void OnEnable()
        {
            // Every subscription here has a matching removal in OnDisable, so a disabled panel
            // stops reacting to selection and control changes.
            fdSensors.OnCharacterSelectedEvent += OnCharacterSelected;
            healthSlider.OnValueChanged += OnHealthSliderChanged;
            shieldsSlider.OnValueChanged += OnShieldsSliderChanged;
            healthRegenToggle.onValueChanged.AddListener(OnHealthRegenToggleChanged);
            shieldsRegenToggle.onValueChanged.AddListener(OnShieldsRegenToggleChanged);
            damageAbsorptionToggle.onValueChanged.AddListener(OnDamageAbsorptionToggleChanged);
        }

        private void OnDisable()
        {
            fdSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
            healthSlider.OnValueChanged -= OnHealthSliderChanged;
            shieldsSlider.OnValueChanged -= OnShieldsSliderChanged;
            healthRegenToggle.onValueChanged.RemoveListener(OnHealthRegenToggleChanged);
            shieldsRegenToggle.onValueChanged.RemoveListener(OnShieldsRegenToggleChanged);
            damageAbsorptionToggle.onValueChanged.RemoveListener(OnDamageAbsorptionToggleChanged);
        }

        // ====================================
        // Event Handlers
        // ====================================
        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            // The count comes from fdSensors.SelectedObjects, not from the argument; the argument
            // is only used when exactly one object is selected.
            var count = fdSensors.SelectedObjects.Count;
            if (count == 0)
            {
                singleSelectContainer.SetActive(false);
                multiSelectContainer.SetActive(false);
                return;
            }

            if (count == 1)
            {
                singleSelectContainer.SetActive(true);
                multiSelectContainer.SetActive(false);
                UpdateSingleSelection(selectedObject);
                return;
            }

            singleSelectContainer.SetActive(false);
            multiSelectContainer.SetActive(true);
            UpdateMultiSelection();
        }

        private void UpdateSingleSelection(SpawnedObject selectedObject)
        {
            // A null object returns early and leaves the controls showing whatever they held
            // before.
            if (!selectedObject)
                return;

            NpcHealthState healthState = selectedObject.NpcHealthState;

            if (healthState != null)
            {
                // Raised before any slider or toggle write so the change handlers below return
                // early instead of sending cues for values just read from the state; lowered again
                // once every control is set.
                _pauseUiNotificationCueExecution = true;
                // A control is shown only when its maximum is above zero, so a target with no
                // shields shows no shields slider.
                healthSlider.gameObject.SetActive(healthState.MaxHealth > 0);
                shieldsSlider.gameObject.SetActive(healthState.MaxShields > 0);
                // The regen toggle also needs a non-zero regen rate; Mathf.Approximately keeps a
                // tiny float rate from counting as non-zero.
                healthRegenToggle.gameObject.SetActive(healthState.MaxHealth > 0 && !Mathf.Approximately(healthState.HealthRegenPerSecond, 0));
                shieldsRegenToggle.gameObject.SetActive(healthState.MaxShields > 0 && !Mathf.Approximately(healthState.ShieldsRegenPerSecond, 0));
                damageAbsorptionToggle.gameObject.SetActive(healthState.MaxHealth > 0);
                // The slider holds a fraction of the maximum, e.g. Health 30 with MaxHealth 120
                // gives 0.25; a zero maximum gives 0 and avoids dividing by zero.
                healthSlider.SafeSetValue(healthState.MaxHealth > 0 ? healthState.Health / healthState.MaxHealth : 0);
                shieldsSlider.SafeSetValue(healthState.MaxShields > 0 ? healthState.Shields / healthState.MaxShields : 0);
                healthRegenToggle.isOn = healthState.HealthRegenEnabled;
                shieldsRegenToggle.isOn = healthState.ShieldsRegenEnabled;
                damageAbsorptionToggle.isOn = healthState.DamageAbsorptionEnabled;
                _pauseUiNotificationCueExecution = false;
            }
            else
            {
                // With no health state every control is hidden, but the single-selection container
                // itself stays active.
                healthSlider.gameObject.SetActive(false);
                shieldsSlider.gameObject.SetActive(false);
                healthRegenToggle.gameObject.SetActive(false);
                shieldsRegenToggle.gameObject.SetActive(false);
                damageAbsorptionToggle.gameObject.SetActive(false);
            }
        }

        private void UpdateMultiSelection()
        {
        }

        /// <summary>
        /// Converts the slider fraction back to an absolute value, e.g. 0.25 with MaxHealth 120
        /// sends 30; a missing health state makes the ?. yield null, so the cue carries a null
        /// value.
        /// </summary>
        private void OnHealthSliderChanged(float sliderValue)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            float? targetHealth = sliderValue * fdSensors.SelectedObject.NpcHealthState?.MaxHealth;
            // Targets fdSensors.SelectedObject rather than the object passed to
            // OnCharacterSelected.
            Cue.CreateAndExecute("Character.SetHealth", new { value = targetHealth }, fdSensors.SelectedObject.Id);
        }

        private void OnShieldsSliderChanged(float sliderValue)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            float? targetShields = sliderValue * fdSensors.SelectedObject.NpcHealthState?.MaxShields;
            Cue.CreateAndExecute("Character.SetShields", new { value = targetShields }, fdSensors.SelectedObject.Id);
        }

        private void OnHealthRegenToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // The toggles send the new on/off state in a MultipurposeBoolValueCue to the selected
            // object's Id.
            Cue.CreateAndExecute("Character.SetHealthRegenEnabled", new MultipurposeBoolValueCue { value = isOn }, fdSensors.SelectedObject.Id);
        }

        private void OnShieldsRegenToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetShieldsRegenEnabled", new MultipurposeBoolValueCue { value = isOn }, fdSensors.SelectedObject.Id);
        }

        private void OnDamageAbsorptionToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetDamageAbsorptionEnabled", new MultipurposeBoolValueCue { value = isOn }, fdSensors.SelectedObject.Id);
        }
    }
}
