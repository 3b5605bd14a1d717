/*
 * Drives the sensors target-details panel through three stages for the selected object:
 * unidentified, identified and deep scanned. UpdateSelection picks the stage container to show,
 * and when the selected target changes it interrupts any running identify or deep-scan tween,
 * which plays a failure sound. The identify and deep-scan buttons each start a PrimeTween that
 * fills a ring gauge over a duration taken from the settings. When a tween completes, a script cue
 * marks the selected object as identified or deep scanned by the assigned ship, and a completion
 * sound is played. Init can replace the default settings at any time before a scan starts.
 */
using System;
using System.Globalization;
using deVoid.Utils;
using VALVATOR.Audio;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Cue = VALVATOR.Scripting.Cue;

namespace VALVATOR.UI.CrewStations.Sensors
{
    public class SensorsTargetDetailsUi : VALVATOR.UI.Shared.SensorsTargetDetailsUiBase, IOperationsSensorsModuleSettingsConsumer
    {
        [Header("Unidentified Target")]
        [SerializeField] private GameObject unidentifiedContainer;
        [SerializeField] private Template.Scripts.UI.ShowAndHideEffect defaultUnidentifiedContainer;
        [SerializeField] private Template.Scripts.UI.ShowAndHideEffect identificationInProgressContainer;
        [SerializeField] private HexButton identifyButton;
        [SerializeField] private HexButton cancelIdentifyButton;
        [SerializeField] private RingGauge identifyRingGauge;
        
        [Header("Identified")]
        [SerializeField] private GameObject identifiedContainer;
        [SerializeField] private Template.Scripts.UI.ShowAndHideEffect defaultIdentifiedContainer;
        [SerializeField] private Template.Scripts.UI.ShowAndHideEffect deepScanInProgressContainer;
        [SerializeField] private HexButton deepScanButton;
        [SerializeField] private HexButton cancelDeepScanButton;
        [SerializeField] private RingGauge deepScanRingGauge;
        
        [Header("Deep Scanned")]
        [SerializeField] private GameObject deepScannedContainer;
        [SerializeField] private DeepScannedSystemSlider enginesSlider;
        [SerializeField] private DeepScannedSystemSlider shieldsSlider;
        [SerializeField] private DeepScannedSystemSlider weaponsSlider;
        [SerializeField] private TextMeshProUGUI characterDescription;
        [SerializeField] private ScrollRect descriptionScrollRect;
        
        /// <summary>
        /// Starts with default settings so the scan durations exist even if Init is never called.
        /// </summary>
        private OperationsSensorsModuleSettings _settings = new OperationsSensorsModuleSettings();
        
        /// <summary>
        /// Holds the last selection passed to UpdateSelection; the tween completion callbacks send
        /// their cues to this object's Id.
        /// </summary>
        private SpawnedObject _selectedObject;

        /// <summary>
        /// Set when the identify tween starts and cleared on completion or cancel, so a second
        /// click cannot start an overlapping tween.
        /// </summary>
        private bool _identificationInProgress;
        private Tween _identificationTween;

        /// <summary>
        /// Has the same role for the deep-scan tween as the identification flag has for the
        /// identify tween.
        /// </summary>
        private bool _deepScanInProgress;
        private Tween _deepScanTween;


        /// <summary>
        /// Hides both unidentified sub-panels and deactivates all three stage containers, so
        /// nothing shows until the first selection update arrives.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            
            identifyButton.onClick.AddListener(OnIdentifyButton);
            deepScanButton.onClick.AddListener(OnDeepScanButton);
            cancelIdentifyButton.onClick.AddListener(OnCancelIdentifyButton);
            cancelDeepScanButton.onClick.AddListener(OnCancelDeepScanButton);
            
            defaultUnidentifiedContainer.Hide(true);
            identificationInProgressContainer.Hide(true);

            unidentifiedContainer.SetActive(false);
            identifiedContainer.SetActive(false);
            deepScannedContainer.SetActive(false);
        }

        /// <summary>
        /// Removes exactly the four listeners added in Awake.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            identifyButton.onClick.RemoveListener(OnIdentifyButton);
            deepScanButton.onClick.RemoveListener(OnDeepScanButton);
            cancelIdentifyButton.onClick.RemoveListener(OnCancelIdentifyButton);
            cancelDeepScanButton.onClick.RemoveListener(OnCancelDeepScanButton);
        }

        /// <summary>
        /// A null argument falls back to fresh defaults, and Validate runs on whichever settings
        /// object is kept.
        /// </summary>
        public void Init(OperationsSensorsModuleSettings settings)
        {
            _settings = settings ?? new OperationsSensorsModuleSettings();
            _settings.Validate();
        }

        protected override void UpdateSelection(SpawnedObject selectedObject)
        {
            // True when going from nothing to an object, from an object to nothing, or between two
            // objects with different Ids; for example a previous Id of 5 and a new Id of 5 gives
            // false, even if the two objects are different instances.
            bool targetChanged = _selectedObject != null && selectedObject == null ||
                                 _selectedObject == null && selectedObject != null ||
                                 _selectedObject != null && selectedObject != null &&
                                 selectedObject.Id != _selectedObject.Id;
            
            _selectedObject = selectedObject;

            if (targetChanged)
            {
                // if selection changed, interrupt any identification in progress
                if (_identificationInProgress) InterruptIdentification();
                
                // A deep scan in progress is dropped the same way, so a scan that finishes can
                // never be credited to a newly selected target.
                if (_deepScanInProgress) InterruptDeepScan();
            }

            // With no selection all stages are hidden and the method returns before the base
            // UpdateSelection call, so the base hook only runs for non-null selections.
            if (_selectedObject == null)
            {
                unidentifiedContainer.SetActive(false);
                identifiedContainer.SetActive(false);
                deepScannedContainer.SetActive(false);
                return;
            }

            bool isIdentified = IsIdentified(_selectedObject);
            bool isDeepScanned = IsDeepScanned(_selectedObject);

            // The deep-scanned stage is only reachable when the object is also identified; a
            // deep-scanned but unidentified object falls through to the unidentified stage.
            if (isIdentified)
            {
                if (isDeepScanned)
                {
                    UpdateDeepScannedSelectionUi(selectedObject);
                }
                else
                {
                    UpdateIdentifiedSelectionUi();
                }
            }
            else
            {
                UpdateUnidentifiedSelectionUi(targetChanged);
            }
            
            base.UpdateSelection(selectedObject);
        }

        /// <summary>
        /// Shows only the unidentified stage container.
        /// </summary>
        private void UpdateUnidentifiedSelectionUi(bool targetChanged)
        {
            unidentifiedContainer.SetActive(true);
            identifiedContainer.SetActive(false);
            deepScannedContainer.SetActive(false);

            // The default panel is left alone while an identification of the same target is still
            // running, so the progress panel is not covered; after a target change the interrupt
            // has already cleared the flag.
            if (!_identificationInProgress || targetChanged)
            {
                defaultUnidentifiedContainer.Show(true);
            }
        }

        /// <summary>
        /// Shows the identified stage with its progress sub-panel while a deep scan runs, and with
        /// the default sub-panel otherwise.
        /// </summary>
        private void UpdateIdentifiedSelectionUi()
        {
            unidentifiedContainer.SetActive(false);
            identifiedContainer.SetActive(true);
            deepScannedContainer.SetActive(false);

            if (_deepScanInProgress)
            {
                defaultIdentifiedContainer.Hide(true);
                deepScanInProgressContainer.Show(true);
                return;
            }

            defaultIdentifiedContainer.Show(true);
            deepScanInProgressContainer.Hide(true);
        }

        private void UpdateDeepScannedSelectionUi(SpawnedObject selectedObject)
        {
            unidentifiedContainer.SetActive(false);
            identifiedContainer.SetActive(false);
            deepScannedContainer.SetActive(true);

            // Upper-cases the description using the current culture, and falls back to an empty
            // string if the object, its character state or the description is null.
            characterDescription.text = 
                selectedObject != null &&
                selectedObject.CharacterState != null &&
                selectedObject.CharacterState.Description != null
                    ? selectedObject.CharacterState.Description.ToUpper(CultureInfo.CurrentCulture)
                    : string.Empty;
            
            // A Unity ScrollRect treats 0 as the bottom of the content, so each refresh of this
            // stage scrolls the description there.
            descriptionScrollRect.verticalNormalizedPosition = 0f;

            defaultIdentifiedContainer.Show(true);
            
            // Each subsystem slider is populated only when that system is targetable and is hidden
            // otherwise; a health state that is not an NpcHealthState hides all three sliders.
            if (selectedObject.CharacterHealthState is NPCs.NpcHealthState healthState)
            {
                if (healthState.TargetableWeapons)
                {
                    weaponsSlider.Populate(healthState.WeaponsSystemPercent);
                }
                else
                {
                    weaponsSlider.SetVisible(false);
                }
                
                if (healthState.TargetableShields)
                {
                    shieldsSlider.Populate(healthState.ShieldsSystemPercent);
                }
                else
                {
                    shieldsSlider.SetVisible(false);
                }
                
                if (healthState.TargetableEngines)
                {
                    enginesSlider.Populate(healthState.EnginesSystemPercent);
                }
                else
                {
                    enginesSlider.SetVisible(false);
                }
            }
            else
            {
                weaponsSlider.SetVisible(false);
                shieldsSlider.SetVisible(false);
                enginesSlider.SetVisible(false);
            }
        }

        
        
        
        // IDENTIFY THE TARGET
        #region IDENTIFY THE TARGET
        
        private void OnIdentifyButton()
        {
            // Ignores repeated clicks while the identify tween runs.
            if (_identificationInProgress) return;
            
            IdentificationAnimation();
        }
        
        private void OnCancelIdentifyButton()
        {
            // Clears the flag, stops the tween before it can complete and fire its completion
            // callback, then restores the default sub-panel in place of the progress sub-panel.
            _identificationInProgress = false;
            _identificationTween.Stop();
            defaultUnidentifiedContainer.Show(false);
            identificationInProgressContainer.Hide(false);
        }

        /// <summary>
        /// Used when a selection change, rather than the player, cancels the identification: it
        /// plays the failure sound and then takes the ordinary cancel path.
        /// </summary>
        private void InterruptIdentification()
        {
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.ButtonFailed);
            OnCancelIdentifyButton();
        }

        private void IdentificationAnimation()
        {
            // Resets the gauge at once, so a restarted scan does not begin from the previous fill
            // level.
            identifyRingGauge.SetPercentNow(0);

            _identificationInProgress = true;

            defaultUnidentifiedContainer.Hide(false);
            identificationInProgressContainer.Show(false);

            // Animates the gauge from 0 to 100 over identifyDurationSeconds; the handle is kept so
            // a cancel can stop it.
            _identificationTween = Tween.Custom(0f, 100f, _settings.identifyDurationSeconds, value =>
                {
                    identifyRingGauge.SetPercent(value);
                })
                .OnComplete(OnIdentificationAnimationCompleted);
        }

        /// <summary>
        /// Runs only if the tween was not stopped, and a target change stops it, so _selectedObject
        /// is still the target that was being identified.
        /// </summary>
        private void OnIdentificationAnimationCompleted()
        {
            _identificationInProgress = false;

            identificationInProgressContainer.Hide(false);
            // Hides both sub-panels.
            defaultUnidentifiedContainer.Hide(false);
            
            // Records the assigned ship's Id as having identified the target; the cue is addressed
            // to the selected object's Id.
            Cue.CreateAndExecute("Character.SetIdentifiedBy", new
                {
                    Id = navigationSensors.AssignedShip.Id, 
                    Value = true
                },
                _selectedObject.Id);
            
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.ButtonComplete);
        }
        
        #endregion




        // DEEP SCAN THE TARGET
        #region DEEP SCAN THE TARGET
        
        private void OnDeepScanButton()
        {
            // Ignores repeated clicks while a deep scan is already running, which also stops
            // duplicate alerts from being registered.
            if (_deepScanInProgress) return;
            
            DeepScanAnimation();

            // Registers a deep-scan alert on the assigned ship that names the target's character,
            // right after the animation starts.
            Cue.CreateAndExecute("Alerts.RegisterEvent",
                new
                {
                    type = "DeepScan",
                    value = $"Deep scanning {_selectedObject.CharacterState.CharacterName}"
                },
                navigationSensors.AssignedShip.Id);
        }

        /// <summary>
        /// Mirrors the identify cancel for the deep-scan tween and its identified-stage sub-panels.
        /// </summary>
        private void OnCancelDeepScanButton()
        {
            _deepScanInProgress = false;
            _deepScanTween.Stop();
            defaultIdentifiedContainer.Show(false);
            deepScanInProgressContainer.Hide(false);
        }
        
        /// <summary>
        /// Plays the failure sound, then cancels the deep scan the same way a player cancel does.
        /// </summary>
        private void InterruptDeepScan()
        {
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.ButtonFailed);
            OnCancelDeepScanButton();
        }

        private void DeepScanAnimation()
        {
            // Clears the previous fill before the new tween starts.
            deepScanRingGauge.SetPercentNow(0);
            
            _deepScanInProgress = true;
            
            defaultIdentifiedContainer.Hide(false);
            deepScanInProgressContainer.Show(false);

            // Fills the gauge from 0 to 100 over deepScanDurationSeconds and keeps the handle for
            // cancelling.
            _deepScanTween = Tween.Custom(0f, 100f, _settings.deepScanDurationSeconds, value =>
                {
                    deepScanRingGauge.SetPercent(value);
                })
                .OnComplete(OnDeepScanAnimationCompleted);
        }

        /// <summary>
        /// Like identification completion, this only fires for a target that stayed selected for
        /// the whole scan.
        /// </summary>
        private void OnDeepScanAnimationCompleted()
        {
            _deepScanInProgress = false;

            deepScanInProgressContainer.Hide(false);
            defaultIdentifiedContainer.Hide(false);
            
            // Marks the target as deep scanned by the assigned ship's Id.
            Cue.CreateAndExecute("Character.SetDeepScannedBy", new
                {
                    Id = navigationSensors.AssignedShip.Id,
                    Value = true
                },
                _selectedObject.Id);
            
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.ButtonComplete);
        }
        
        #endregion
    }
}
