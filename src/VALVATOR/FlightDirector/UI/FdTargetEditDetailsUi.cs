/*
 * Drives an editor panel for a single sensor target chosen in the flight director. A selection
 * event from fdSensors either shows a message for an unusable selection or fills every field from
 * the selected object's state. Most handlers return early while _pauseUiNotificationCueExecution
 * is set. Edits are otherwise turned into named cues aimed at fdSensors.SelectedObject.Id, so the
 * selection must still be a single character when a field is committed. Listeners are added in
 * OnEnable and removed one for one in OnDisable. A blip double-click signal reuses the same
 * selection path and then opens or closes the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.UI;
using PrimeTween;
using SFB;
using Template.Scripts.UI;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VALVATOR.FlightDirector.UI.Dashboard;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Unity component that binds the detail panel's widgets to cue commands, one handler per
    /// editable property of the selected character.
    /// </summary>
    public class FdTargetEditDetailsUi : MonoBehaviour
    {
        /// <summary>
        /// Source of SelectedObjects, SelectedObject, AssignedShip and the selection event, and the
        /// target of SelectCharacters. Every cue sent here uses SelectedObject.Id as its target.
        /// </summary>
        [SerializeField] private FdSensors fdSensors;
        
        [Header("UI References")]
        [SerializeField] private UnityEngine.UI.Button expandButton;
        [SerializeField] private UnityEngine.UI.Button closeButton;
        
        /// <summary>
        /// The expandable panel itself. Show and Hide are called only in step with the _expanded
        /// flag below.
        /// </summary>
        [SerializeField] private ShowAndHideEffect showAndHideEffect;
        [SerializeField] private ScrollRect scrollRect;

        /// <summary>
        /// Holds the edit fields. It is active only while exactly one character other than the
        /// players' ship is selected, and invalidSelectionContainer is shown in its place
        /// otherwise.
        /// </summary>
        [SerializeField] private GameObject container;
        [SerializeField] private TextMeshProUGUI header;
		
        [Header("Edit Details")]
        
        // Name
        [SerializeField] private TMP_InputField nameEntry;
        
        // Description
        [SerializeField] private TMP_InputField classificationEntry;
        [SerializeField] private TMP_InputField descriptionEntry;
        [SerializeField] private UnityEngine.UI.Button spriteButton;
        [SerializeField] private Image spriteImage;
        /// <summary>
        /// Recoloured in PopulateUi from the stored hex colour through ColorHelper, so the preview
        /// follows the colour the character holds rather than the text being typed.
        /// </summary>
        [SerializeField] private UnityEngine.UI.Extensions.Gradient2 spriteGradient;
        [SerializeField] private TMP_InputField colorEntry;
        /// <summary>
        /// A colour chosen here is written into colorEntry as hex and then sent through the same
        /// path as a typed hex value.
        /// </summary>
        [SerializeField] private ColorPicker.ColorPicker colorPicker;
        
        // Character Size
        [SerializeField] private DebouncedFloatSliderEntry sizeEntry;
        
        // Scan Status
        [SerializeField] private UnityEngine.UI.Toggle commSignalToggle;
        [SerializeField] private UnityEngine.UI.Toggle identifiedToggle;
        [SerializeField] private UnityEngine.UI.Toggle deepScannedToggle;
        [SerializeField] private UnityEngine.UI.Toggle nameTagToggle;
        [SerializeField] private DebouncedFloatSliderEntry detectabilityEntry;
        
        // Affiliations
        [SerializeField] private TMP_InputField labelsEntry;
        [SerializeField] private TMP_InputField enemiesEntry;
        
        // Motion
        [SerializeField] private UnityEngine.UI.Toggle canMoveToggle;
        [SerializeField] private DebouncedFloatSliderEntry enginesPercentSlider;
        [SerializeField] private DebouncedFloatSliderEntry moveSpeedSlider;
        [SerializeField] private DebouncedFloatSliderEntry turnSpeedSlider;
        [SerializeField] private TMP_InputField aggroRangeEntry;
        
        // Combat
        [SerializeField] private UnityEngine.UI.Toggle canAttackToggle;
        [SerializeField] private DebouncedFloatSliderEntry weaponsPercentSlider;
        [SerializeField] private DebouncedFloatSliderEntry shieldsPercentSlider;
        [SerializeField] private TMP_InputField weaponsRangeEntry;
        
        // Rotation
        [SerializeField] private TMP_InputField rotateToFaceEntry;
        [SerializeField] private UnityEngine.UI.Button faceShipButton;
        [SerializeField] private UnityEngine.UI.Button faceOriginButton;
        [SerializeField] private TMP_InputField xRotationEntry;
        [SerializeField] private TMP_InputField yRotationEntry;
        [SerializeField] private TMP_InputField zRotationEntry;

        [Header("Invalid Selection")]
        [SerializeField] private GameObject invalidSelectionContainer;
        [SerializeField] private TextMeshProUGUI invalidSelectionText;
        /// <summary>
        /// Inspector-editable messages shown in invalidSelectionText for the three selections the
        /// panel cannot edit.
        /// </summary>
        [SerializeField] private string multipleSelectionText = "Multiple Characters Selected\n\nPlease select a single character to edit.";
        [SerializeField] private string noSelectionText = "No Character Selected";
        [SerializeField] private string shipSelectedText =
            "The players' ship is selected.\n\nPlease select another character to edit.";
        /// <summary>
        /// True between OpenPanel and OnCloseButton. TogglePanel reads it to choose a direction,
        /// and OpenPanel reads it to decide between showing the panel and playing a punch tween.
        /// </summary>
        private bool _expanded;
        
        // Flag to pause execution of UI notification cues
        // While the associated values are being populated into the UI elements
        private bool _pauseUiNotificationCueExecution;
        
        /// <summary>
        /// Every subscription added here is removed in OnDisable. A listener missing from that list
        /// would fire twice after the component is disabled and enabled again. The three rotation
        /// fields share OnRotate because it reads all three fields itself.
        /// </summary>
        private void OnEnable()
        {
            // Expand button
            expandButton.onClick.AddListener(OpenPanel);
            closeButton.onClick.AddListener(OnCloseButton);
            spriteButton.onClick.AddListener(OnSpriteButton);
            
            colorPicker.ColorSelectionChanged += OnSpriteColorChanged;
            colorEntry.onEndEdit.AddListener(OnSpriteColorHexChanged);
            
            // Character Status
            fdSensors.OnCharacterSelectedEvent += OnCharacterSelected;
            
            // Name
            nameEntry.onEndEdit.AddListener(OnSetName);
            
            // Description
            classificationEntry.onEndEdit.AddListener(OnSetClassification);
            descriptionEntry.onEndEdit.AddListener(OnSetDescription);
            
            // Character Size
            sizeEntry.OnValueChanged += OnSetSize;

            // Scan Status
            commSignalToggle.onValueChanged.AddListener(OnSetCommSignal);
            identifiedToggle.onValueChanged.AddListener(OnSetIdentifiedBy);
            deepScannedToggle.onValueChanged.AddListener(OnSetDeepScannedBy);
            nameTagToggle.onValueChanged.AddListener(OnSetNameTagVisibility);
            detectabilityEntry.OnValueChanged += OnSetDetectability;
            
            // Affiliations
            labelsEntry.onEndEdit.AddListener(OnSetLabels);
            enemiesEntry.onEndEdit.AddListener(OnSetEnemies);
            
            // Motion
            canMoveToggle.onValueChanged.AddListener(OnSetCanMove);
            enginesPercentSlider.OnValueChanged += OnSetEnginesPercent;
            moveSpeedSlider.OnValueChanged += OnSetMoveSpeed;
            turnSpeedSlider.OnValueChanged += OnSetTurnSpeed;
            aggroRangeEntry.onEndEdit.AddListener(OnSetAggroRange);
            
            // Combat
            canAttackToggle.onValueChanged.AddListener(OnSetCanAttack);
            weaponsPercentSlider.OnValueChanged += OnSetWeaponsPercent;
            weaponsRangeEntry.onEndEdit.AddListener(OnSetWeaponsRange);
            shieldsPercentSlider.OnValueChanged += OnSetShieldsPercent;
            
            // Rotation
            faceOriginButton.onClick.AddListener(OnFaceOriginButton);
            faceShipButton.onClick.AddListener(OnFaceShipButton);
            rotateToFaceEntry.onEndEdit.AddListener(OnRotateToFace);
            xRotationEntry.onEndEdit.AddListener(OnRotate);
            yRotationEntry.onEndEdit.AddListener(OnRotate);
            zRotationEntry.onEndEdit.AddListener(OnRotate);

            // Setup Signal for Context Menu interaction
            Signals.Get<FdSensorsContextMenuUi.OnBlipDoubleClickSignal>().AddListener(OnBlipDoubleClick);
        }

        /// <summary>
        /// Mirrors OnEnable entry for entry. A listener added there needs its matching removal
        /// here.
        /// </summary>
        private void OnDisable()
        {
            // Expand button
            expandButton.onClick.RemoveListener(OpenPanel);
            closeButton.onClick.RemoveListener(OnCloseButton);
            spriteButton.onClick.RemoveListener(OnSpriteButton);
            
            colorPicker.ColorSelectionChanged -= OnSpriteColorChanged;
            colorEntry.onEndEdit.RemoveListener(OnSpriteColorHexChanged);
            
            // Character Status
            fdSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
            
            // Name
            nameEntry.onEndEdit.RemoveListener(OnSetName);
            
            // Description
            classificationEntry.onEndEdit.RemoveListener(OnSetClassification);
            descriptionEntry.onEndEdit.RemoveListener(OnSetDescription);
            
            // Character Size
            sizeEntry.OnValueChanged -= OnSetSize;
            
            // Scan Status
            commSignalToggle.onValueChanged.RemoveListener(OnSetCommSignal);
            identifiedToggle.onValueChanged.RemoveListener(OnSetIdentifiedBy);
            deepScannedToggle.onValueChanged.RemoveListener(OnSetDeepScannedBy);
            nameTagToggle.onValueChanged.RemoveListener(OnSetNameTagVisibility);
            detectabilityEntry.OnValueChanged -= OnSetDetectability;
            
            // Affiliations
            labelsEntry.onEndEdit.RemoveListener(OnSetLabels);
            enemiesEntry.onEndEdit.RemoveListener(OnSetEnemies);
            
            // Motion
            canMoveToggle.onValueChanged.RemoveListener(OnSetCanMove);
            enginesPercentSlider.OnValueChanged -= OnSetEnginesPercent;
            moveSpeedSlider.OnValueChanged -= OnSetMoveSpeed;
            turnSpeedSlider.OnValueChanged -= OnSetTurnSpeed;
            aggroRangeEntry.onEndEdit.RemoveListener(OnSetAggroRange);

            // Combat
            canAttackToggle.onValueChanged.RemoveListener(OnSetCanAttack);
            weaponsPercentSlider.OnValueChanged -= OnSetWeaponsPercent;
            weaponsRangeEntry.onEndEdit.RemoveListener(OnSetWeaponsRange);
            shieldsPercentSlider.OnValueChanged -= OnSetShieldsPercent;
            
            // Rotation
            faceOriginButton.onClick.RemoveListener(OnFaceOriginButton);
            faceShipButton.onClick.RemoveListener(OnFaceShipButton);
            rotateToFaceEntry.onEndEdit.RemoveListener(OnRotateToFace);
            xRotationEntry.onEndEdit.RemoveListener(OnRotate);
            yRotationEntry.onEndEdit.RemoveListener(OnRotate);
            zRotationEntry.onEndEdit.RemoveListener(OnRotate);

            // Remove Signal
            Signals.Get<FdSensorsContextMenuUi.OnBlipDoubleClickSignal>().RemoveListener(OnBlipDoubleClick);
        }

        /// <summary>
        /// Ignores its argument and reads fdSensors.SelectedObjects instead. Checks run in the
        /// order zero, more than one, then players' ship, so SelectedObject is only read once the
        /// count is known to be one. For example, two selected blips show multipleSelectionText and
        /// leave the fields untouched. _expanded is not changed here, so an open panel stays open
        /// and shows the message.
        /// </summary>
        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            // If nothing is selected, hide the expand button, and hide the panel, then show the invalid selection container
            if (fdSensors.SelectedObjects.Count == 0)
            {
                header.text = "Character Details";
                expandButton.gameObject.SetActive(false);
                container.SetActive(false);
                invalidSelectionContainer.SetActive(true);
                invalidSelectionText.SetText(noSelectionText);
                return;
            }
			
            // If more than one character is selected, hide the panel, and display the multiple text invalid selection container
            if (fdSensors.SelectedObjects.Count > 1)
            {
                header.text = "Character Details";
                expandButton.gameObject.SetActive(false);
                container.SetActive(false);
                invalidSelectionContainer.SetActive(true);
                invalidSelectionText.SetText(multipleSelectionText);
                return;
            }
			
            // If they've selected the player's ship, hide the panel, and display the shipSelected text invalid selection container
            if (fdSensors.SelectedObject.IsPlayerShip)
            {
                header.text = "Character Details";
                expandButton.gameObject.SetActive(false);
                invalidSelectionText.SetText(shipSelectedText);
                container.SetActive(false);
                invalidSelectionContainer.SetActive(true);
                return;
            }
			
            // Only a single character is selected, show the expand button, hide the invalid selection container, and populate the panel
            if (fdSensors.SelectedObjects.Count != 1) 
                return;

            // Header is built from the stored name, e.g. a character named Raider shows "Raider
            // Details".
            header.text = fdSensors.SelectedObject.CharacterState.CharacterName + " Details";
            expandButton.gameObject.SetActive(true);
            invalidSelectionContainer.SetActive(false);
            // Fields are filled before the container becomes visible, so stale values from a
            // previous selection are never shown.
            PopulateUi(fdSensors.SelectedObject);
            container.SetActive(true);
        }
        
        #region On Change Events

        /// <summary>
        /// A blank or whitespace-only name is ignored. The field keeps what was typed until the
        /// next PopulateUi, and the stored name is unchanged.
        /// </summary>
        private void OnSetName(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            if (string.IsNullOrWhiteSpace(value))
                return;
            
            Cue.CreateAndExecute("Character.SetName", new { name = value }, fdSensors.SelectedObject.Id);
        }
    
        private void OnSetClassification(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            if (string.IsNullOrWhiteSpace(value))
                return;
            
            Cue.CreateAndExecute("Character.SetClassification", new { classification = value }, fdSensors.SelectedObject.Id);
        }

        private void OnSetDescription(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            if (string.IsNullOrWhiteSpace(value))
                return;
            
            Cue.CreateAndExecute("Character.SetDescription", new { description = value }, fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Out-of-range input is clamped and written back, e.g. 5000 becomes 3000 in both the
        /// slider and the cue, and 0.2 becomes 1.
        /// </summary>
        private void OnSetSize(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // Ensure size is valid
            value = Mathf.Clamp(value, 1f, 3000f);
            
            sizeEntry.Populate(value, 1f, 3000f);
            
            Cue.CreateAndExecute("Character.SetSize", new { value }, fdSensors.SelectedObject.Id);
        }

        private void OnSetCommSignal(bool value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Character.SetCommSignal", new { value }, fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// The flag is per ship. The payload carries AssignedShip.Id, matching PopulateUi, which
        /// checks IdentifiedBy.Contains on that same id.
        /// </summary>
        private void OnSetIdentifiedBy(bool value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Character.SetIdentifiedBy", new { id = fdSensors.AssignedShip.Id, value },
                fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Same per-ship rule as OnSetIdentifiedBy, applied to the DeepScannedBy list.
        /// </summary>
        private void OnSetDeepScannedBy(bool value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Character.SetDeepScannedBy", new { id = fdSensors.AssignedShip.Id, value },
                fdSensors.SelectedObject.Id);
        }

        private void OnSetNameTagVisibility(bool value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Character.SetNameTagVisibility", new { value }, fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Clamped to 0..1 and written back, e.g. 1.4 is shown and sent as 1.
        /// </summary>
        private void OnSetDetectability(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // Ensure detectability is valid
            value = Mathf.Clamp01(value);
            
            detectabilityEntry.Populate(value);
            
            Cue.CreateAndExecute("Character.SetDetectability", new { value },
                fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Splits on semicolons, trims each part and drops empty ones, e.g. " pirate; ;trader "
        /// becomes ["pirate", "trader"]. An empty field yields an empty array, which is still sent
        /// and so clears the labels. PopulateUi joins with "; ", so the text round-trips.
        /// </summary>
        private void OnSetLabels(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            object[] valueArray = 
                value.Split(';')
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Cast<object>()
                    .ToArray();
            
            Cue.CreateAndExecute("Character.SetLabels", new { labels = valueArray }, 
                fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Parsed the same way as OnSetLabels. The resulting list goes under the payload key
        /// "labels" of the SetEnemies cue.
        /// </summary>
        private void OnSetEnemies(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            object[] valueArray =
                value.Split(';')
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Cast<object>()
                    .ToArray();

            Cue.CreateAndExecute("Character.SetEnemies", new { labels = valueArray }, 
                fdSensors.SelectedObject.Id);
        }

        #endregion

        #region UI Update

        /// <summary>
        /// Refreshes every widget from the object's state under the pause flag. Text fields with
        /// keyboard focus are skipped so a selection refresh does not overwrite text the user is
        /// typing. Text is set without notify, while toggles and sliders rely on the flag to
        /// suppress their handlers.
        /// </summary>
        private void PopulateUi(SpawnedObject selectedObject)
        {
            // Pause notification cue execution while populating UI
            _pauseUiNotificationCueExecution = true;
            
            // Name
            if (!nameEntry.isFocused)
            {
                nameEntry.SetTextWithoutNotify(selectedObject.CharacterState.CharacterName);
            }
            
            // Description
            if (!classificationEntry.isFocused)
            {
                classificationEntry.SetTextWithoutNotify(selectedObject.CharacterState.Classification);
            }

            if (!descriptionEntry.isFocused)
            {
                descriptionEntry.SetTextWithoutNotify(selectedObject.CharacterState.Description);
            }

            // The sprite preview is replaced outright, and the gradient comes from the stored hex
            // string rather than from colorEntry.
            spriteImage.sprite = selectedObject.NpcAppearanceState.SensorSprite;
            spriteGradient.EffectGradient = ColorHelper.GetGradientForHexColor(
                selectedObject.NpcAppearanceState.SensorSpriteColor);

            if (!colorEntry.isFocused)
            {
                colorEntry.SetTextWithoutNotify(selectedObject.NpcAppearanceState.SensorSpriteColor);
            }
            
            // Character Size
            sizeEntry.Populate(selectedObject.CharacterState.Size, 1f, 3000f);

            // Scan Status
            commSignalToggle.isOn = selectedObject.CharacterState.CommSignal;
            identifiedToggle.isOn = selectedObject.CharacterState.IdentifiedBy.Contains(fdSensors.AssignedShip.Id);
            deepScannedToggle.isOn = selectedObject.CharacterState.DeepScannedBy.Contains(fdSensors.AssignedShip.Id);
            nameTagToggle.isOn = selectedObject.NpcAppearanceState.ShowNameTag;
            detectabilityEntry.Populate(selectedObject.CharacterState.Detectability);
            
            // Affiliations
            if (!labelsEntry.isFocused)
            {
                labelsEntry.SetTextWithoutNotify(
                    string.Join("; ", selectedObject.NpcAffiliationState.Labels));
            }
            
            if (!enemiesEntry.isFocused)
            {
                enemiesEntry.SetTextWithoutNotify(string.Join("; ", 
                    selectedObject.NpcAffiliationState.Enemies));
            }
            
            // Motion
            canMoveToggle.isOn = selectedObject.NpcMotionState.CanMove;
            // Subsystem sliders are hidden when that subsystem is not targetable, yet still
            // populated, so re-enabling one shows a current value.
            enginesPercentSlider.gameObject.SetActive(selectedObject.NpcHealthState.TargetableEngines);
            enginesPercentSlider.Populate(selectedObject.NpcHealthState.EnginesSystemPercent);
            moveSpeedSlider.Populate(selectedObject.NpcMotionState.NormalizedSpeed);
            turnSpeedSlider.Populate(selectedObject.NpcMotionState.NormalizedTurnSpeed);

            if (!aggroRangeEntry.isFocused)
            {
                // "F0" drops decimals, e.g. 1234.4 is shown as "1234", in the current culture's
                // format.
                aggroRangeEntry.SetTextWithoutNotify(
                    selectedObject.NpcMotionState.AggroRange.ToString("F0", CultureInfo.CurrentCulture));
            }
            
            // Combat
            canAttackToggle.isOn = selectedObject.NpcCombatState.CanAttack;
            weaponsPercentSlider.gameObject.SetActive(selectedObject.NpcHealthState.TargetableWeapons);
            weaponsPercentSlider.Populate(selectedObject.NpcHealthState.WeaponsSystemPercent);
            if (!weaponsRangeEntry.isFocused)
            {
                weaponsRangeEntry.SetTextWithoutNotify(
                    selectedObject.NpcCombatState.WeaponsRange.ToString("F0", CultureInfo.CurrentCulture));
            }
            shieldsPercentSlider.gameObject.SetActive(selectedObject.NpcHealthState.TargetableShields);
            shieldsPercentSlider.Populate(selectedObject.NpcHealthState.ShieldsSystemPercent);
            
            // Rotation
            rotateToFaceEntry.text = string.Empty;
            // Unity reports eulerAngles in 0..360, so a stored -90 shows as "270". "0.#" keeps one
            // decimal at most, e.g. 12.34 shows as "12.3", or "12,3" in a comma-decimal culture.
            xRotationEntry.SetTextWithoutNotify(selectedObject.transform.eulerAngles.x.ToString("0.#", CultureInfo.CurrentCulture));
            yRotationEntry.SetTextWithoutNotify(selectedObject.transform.eulerAngles.y.ToString("0.#", CultureInfo.CurrentCulture));
            zRotationEntry.SetTextWithoutNotify(selectedObject.transform.eulerAngles.z.ToString("0.#", CultureInfo.CurrentCulture));
            
            // Restore notification cue execution
            _pauseUiNotificationCueExecution = false;
        }
        #endregion
		
        /// <summary>
        /// If the panel is already open, a short punch on its scale (0.05 per axis over 0.2
        /// seconds) gives feedback instead of showing it again.
        /// </summary>
        internal void OpenPanel()
        {
            if (_expanded)
            {
                Tween.PunchScale(showAndHideEffect.transform, Vector3.one * 0.05f, 0.2f, 10);
            }
            else
            {
                _expanded = true;
                showAndHideEffect.Show();
            }
        }

        /// <summary>
        /// Used by the double-click handler. It is internal so other UI code can open or close the
        /// panel the same way.
        /// </summary>
        internal void TogglePanel()
        {
            if (_expanded)
            {
                OnCloseButton();
            }
            else
            {
                OpenPanel();
            }
        }

        private void OnCloseButton()
        {
            _expanded = false;
            showAndHideEffect.Hide();
        }

        /// <summary>
        /// Opens an asynchronous single-file PNG picker rooted at the content pack's Images folder.
        /// The same normalised directory string is passed on so ProcessPaths can strip it from the
        /// result.
        /// </summary>
        private void OnSpriteButton()
        {
            string directory = FileUtilities.NormalizePathSeparators(Path.Combine(ConfigManager.ContentPackPath, "Images"));
            StandaloneFileBrowser.OpenFilePanelAsync("Select Sprite", directory, "png", false,
                paths => ProcessPaths(paths, directory));
        }

        /// <summary>
        /// A cancelled dialog gives an empty array and nothing is sent. Otherwise the first path is
        /// made relative to the Images folder, e.g. directory "C:/Pack/Images" and pick
        /// "C:/Pack/Images/ships/a.png" give "/ships/a.png" and then "ships/a.png". A file outside
        /// that folder keeps its full path. The current colour is sent with the path so the sprite
        /// keeps its tint.
        /// </summary>
        private void ProcessPaths(string[] fullPaths, string directory)
        {
            if (fullPaths.Length == 0) return;
            
            string imagePath = FileUtilities.NormalizePathSeparators(fullPaths[0]).Replace(directory, "");
            imagePath = imagePath.Replace("\\", "/"); // Normalize path separators
            if (imagePath.StartsWith("/")) imagePath = imagePath.Substring(1);
            
            string color = fdSensors.SelectedObject.NpcAppearanceState.SensorSpriteColor;

            Cue.CreateAndExecute("Character.SetSensorSprite",
                new { path = imagePath, color }, fdSensors.SelectedObject.Id);
        }
        
        /// <summary>
        /// Alpha is dropped, e.g. opaque orange becomes "#FF8800". Setting colorEntry.text does not
        /// raise onEndEdit, so the cue is sent once through the direct call below.
        /// </summary>
        private void OnSpriteColorChanged(Color color)
        {
            string colorHex = "#" + ColorUtility.ToHtmlStringRGB(color);
            colorEntry.text = colorHex;
            OnSpriteColorHexChanged(colorHex);
        }
        
        /// <summary>
        /// Accepts the hex with or without '#', e.g. "ff8800" becomes "#ff8800". Text that Unity
        /// cannot parse as an HTML colour is ignored, and the field keeps it. The cue carries the
        /// string, not the parsed Color.
        /// </summary>
        private void OnSpriteColorHexChanged(string value)
        {
            if (!value.StartsWith("#"))
                value = "#" + value;
            
            if (!ColorUtility.TryParseHtmlString(value, out Color _))
                return;
            
            Cue.CreateAndExecute("Character.SetSensorSpriteColor", new { value },
                fdSensors.SelectedObject.Id);
        }

        #region Motion

        private void OnSetCanMove(bool value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Character.SetCanMove", new { value }, fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Normalised speed is forwarded as the slider reports it. Unlike the subsystem percents,
        /// it is not clamped here.
        /// </summary>
        private void OnSetMoveSpeed(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetNormalizedSpeed", new { value }, fdSensors.SelectedObject.Id);
        }

        private void OnSetTurnSpeed(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetNormalizedTurnSpeed", new { value },
                fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture with thousands separators.
        /// In a comma-decimal culture, "1,500.5" fails the first parse and gives 1500.5 from the
        /// second. Unparseable text sends nothing and stays in the field. Negatives become 0 and
        /// are written back, e.g. "-20" shows "0". The write-back keeps decimals, while PopulateUi
        /// later shows "F0", e.g. 12.4 then appears as "12".
        /// </summary>
        private void OnSetAggroRange(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // Parse the value to ensure it's a valid number
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsedValue) &&
                !float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedValue))
                return;

            // Ensure the value is non-negative
            parsedValue = Mathf.Max(parsedValue, 0f);
            
            // Update the entry to reflect the corrected value
            aggroRangeEntry.SetTextWithoutNotify(parsedValue.ToString(CultureInfo.CurrentCulture));

            Cue.CreateAndExecute("Character.SetAggroRange", new { value = parsedValue }, fdSensors.SelectedObject.Id);
        }
        

        #endregion

        #region Combat

        private void OnSetCanAttack(bool value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute("Character.SetCanAttack", new { value }, fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Same parse, clamp and write-back sequence as OnSetAggroRange, applied to weapons range.
        /// </summary>
        private void OnSetWeaponsRange(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            // Parse the value to ensure it's a valid number
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsedValue) &&
                !float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedValue))
                return;

            // Ensure the value is non-negative
            parsedValue = Mathf.Max(parsedValue, 0f);
            
            // Update the entry to reflect the corrected value
            weaponsRangeEntry.SetTextWithoutNotify(parsedValue.ToString(CultureInfo.CurrentCulture));
            
            Cue.CreateAndExecute("Character.SetWeaponsRange", new { value = parsedValue }, 
                fdSensors.SelectedObject.Id);
        }

        
        /// <summary>
        /// Clamped to 0..1 only in the payload. The slider is not rewritten, unlike detectability.
        /// </summary>
        private void OnSetWeaponsPercent(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetWeaponsPercent", new { value = Mathf.Clamp01(value) },
                fdSensors.SelectedObject.Id);
        }

        private void OnSetShieldsPercent(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetShieldsPercent", new { value = Mathf.Clamp01(value) },
                fdSensors.SelectedObject.Id);
        }
        
        private void OnSetEnginesPercent(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.SetEnginesPercent", new { value = Mathf.Clamp01(value) },
                fdSensors.SelectedObject.Id);
        }
        
        #endregion
        
        #region Rotation

        /// <summary>
        /// The two face buttons and the free-text field all use the RotateToFace cue. The buttons
        /// send the fixed values "Origin" and "PlayerShip".
        /// </summary>
        private void OnFaceOriginButton()
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.RotateToFace", new { value = "Origin" }, fdSensors.SelectedObject.Id);
        }

        private void OnFaceShipButton()
        {
            if (_pauseUiNotificationCueExecution)
                return;

            Cue.CreateAndExecute("Character.RotateToFace", new { value = "PlayerShip" },
                fdSensors.SelectedObject.Id);
        }

        /// <summary>
        /// Forwards the committed text as typed, including an empty string, with no parsing.
        /// </summary>
        private void OnRotateToFace(string value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            Cue.CreateAndExecute("Character.RotateToFace", new { value }, fdSensors.SelectedObject.Id);
        }
        
        /// <summary>
        /// Ignores its argument and re-reads all three rotation fields, so committing any one sends
        /// the full triple. If any field fails both the current-culture and invariant parses,
        /// nothing is sent, e.g. x "90", y "" and z "0" send no cue. Angles are not wrapped into
        /// 0..360 here.
        /// </summary>
        private void OnRotate(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            if (!float.TryParse(xRotationEntry.text, NumberStyles.Float, CultureInfo.CurrentCulture, 
                    out float xRotationValue) &&
                !float.TryParse(xRotationEntry.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                    out xRotationValue))
                return;

            if (!float.TryParse(yRotationEntry.text, NumberStyles.Float, CultureInfo.CurrentCulture, 
                    out float yRotationValue) &&
                !float.TryParse(yRotationEntry.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                    out yRotationValue))
                return;
            
            if (!float.TryParse(zRotationEntry.text, NumberStyles.Float, CultureInfo.CurrentCulture, 
                    out float zRotationValue) &&
                !float.TryParse(zRotationEntry.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                    out zRotationValue))
                return;
            
            // Nested anonymous object so the cue payload carries the angles as value.x, value.y
            // and value.z.
            var eulerAngles = new { x = xRotationValue, y = yRotationValue, z = zRotationValue };

            Cue.CreateAndExecute("Character.SetRotation", new { value = eulerAngles }, 
                fdSensors.SelectedObject.Id);
        }

        #endregion
        
        #region Utility

        /// <summary>
        /// Replaces the selection with just the double-clicked blip, then toggles the panel. A
        /// double-click while the panel is open therefore closes it, and a second double-click
        /// reopens it.
        /// </summary>
        private void OnBlipDoubleClick(SpawnedObject spawnedObject)
        {
            List<SpawnedObject> selected = new List<SpawnedObject>();
            selected.Add(spawnedObject);
            fdSensors.SelectCharacters(selected);
            TogglePanel();
        }
        #endregion
    }
}
