/*
 * Turns drags onto a sensor display into "Stage.SpawnCharacter" cues, through one of two
 * confirmation popups. When a single tray item is dropped inside the sensor area, the mouse point
 * is converted to a sensor position and the popup is filled from the item's config. On confirm, a
 * cue is sent for that one id, carrying only the name, classification, comm signal and size values
 * that differ from the config. A multiple-spawn drop opens a second popup where ids are typed or
 * loaded from JSON files, and a shape toggle controls which radius and height fields are shown.
 * The id and config stored when a single drag ends are read later by the confirm handler, so a
 * single drop must precede that confirm.
 */
using System.Collections.Generic;
using System.Globalization;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using SFB;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;
using Path = System.IO.Path;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSensorScreenSpawnUi : MonoBehaviour
    {
        [SerializeField] private FdSensors fdSensors;
        [SerializeField] private FdSensorScreenUi fdSensorScreenUi;
        [SerializeField] private RectTransform sensorArea;
        [SerializeField] private RectTransform blipContainer;
        [SerializeField] private DragToMoveIndicator dragToSpawnIndicator;
        [SerializeField] private RectTransform dragToSpawnIndicatorParent;
        [Header("Confirmation Popup")]
        [SerializeField] private RectTransform confirmationPopup;
        [SerializeField] private RectTransform popupContainer;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private Image confirmationObjectSprite;
        [SerializeField] private TMP_InputField nameInputField;
        [SerializeField] private TMP_InputField classificationInputField;
        [SerializeField] private TextMeshProUGUI idLabel;
        [SerializeField] private TMP_InputField positionLabelInputField;
        [SerializeField] private TMP_InputField xPosInputField;
        [SerializeField] private TMP_InputField yPosInputField;
        [SerializeField] private TMP_InputField zPosInputField;
        [SerializeField] private TMP_InputField rotateToFaceInputField;
        [SerializeField] private Button faceShipButton;
        [SerializeField] private Button faceOriginButton;
        [SerializeField] private Button faceRandomButton;
        [SerializeField] private TMP_InputField sizeInputField;
        [SerializeField] private Toggle commSignalToggle;
        [SerializeField] private Toggle appearToggle;
        [SerializeField] private Toggle warpToggle;
        [SerializeField] private Button confirmSpawnButton;
        [Header("Spawn Multiple Characters Confirmation Popup")]
        [SerializeField] private RectTransform spawnMultipleConfirmationPopup;
        [SerializeField] private RectTransform spawnMultiplePopupContainer;
        [SerializeField] private ScrollRect spawnMultipleScrollRect;
        [SerializeField] private TMP_InputField spawnMultipleIdInputField;
        [SerializeField] private Button browseButton;
        [SerializeField] private TMP_InputField spawnMultipleCountInputField;
        [SerializeField] private Toggle pointToggle;
        [SerializeField] private Toggle sphereToggle;
        [SerializeField] private Toggle discToggle;
        [SerializeField] private Toggle clusterToggle;
        [SerializeField] private GameObject outerRadiusContainer;
        [SerializeField] private TMP_InputField outerRadiusInputField;
        [SerializeField] private GameObject innerRadiusContainer;
        [SerializeField] private TMP_InputField innerRadiusInputField;
        [SerializeField] private GameObject heightContainer;
        [SerializeField] private TMP_InputField heightInputField;
        [SerializeField] private TMP_InputField spawnMultiplePositionLabelInputField;
        [SerializeField] private TMP_InputField spawnMultipleXPosInputField;
        [SerializeField] private TMP_InputField spawnMultipleYPosInputField;
        [SerializeField] private TMP_InputField spawnMultipleZPosInputField;
        [SerializeField] private TMP_InputField spawnMultipleRotateToFaceInputField;
        [SerializeField] private Button spawnMultipleFaceShipButton;
        [SerializeField] private Button spawnMultipleFaceOriginButton;
        [SerializeField] private Button spawnMultipleFaceRandomButton;
        [SerializeField] private Toggle spawnMultipleAppearToggle;
        [SerializeField] private Toggle spawnMultipleWarpToggle;
        [SerializeField] private Button spawnMultipleConfirmSpawnButton;
        [SerializeField] private GameObject confirmButtonPrompt;

        /// <summary>
        /// Set only by OnBlipEndDrag and read by OnSpawnConfirmed. The config is dereferenced there
        /// without a null check, so a single drop must have happened first.
        /// </summary>
        private string _characterIdToSpawn;
        private CharacterConfig _characterConfigToSpawn;

        /// <summary>
        /// Filled in Start and used by OnBrowseButton as the start directory when PlayerPrefs holds
        /// no saved directory.
        /// </summary>
        private string _defaultCharacterFolderPath;

        /// <summary>
        /// Extensions for the file browser filter, written without a leading dot.
        /// </summary>
        private readonly string[] _characterExtensions = { "json" };
        /// <summary>
        /// Ids gathered by ReadCharacters. The list is cleared each time the multiple popup opens
        /// and grows with every browse until then. Confirm reads the input field text, not this
        /// list, so hand edits to the field take effect and the list does not.
        /// </summary>
        private readonly List<string> _spawnMultipleCharacterIds = new();

        /// <summary>
        /// Margin, in the popup container's local units, kept between a clamped popup and the
        /// container edge.
        /// </summary>
        private const int PopupBuffer = 20;

        /// <summary>
        /// Tint used when the item's color hex is empty or does not parse as an HTML color.
        /// </summary>
        private static readonly Color DefaultSpriteColor = new Color(0.816f, 0.816f, 0.816f, 1f);

        /// <summary>
        /// Subscribes by method group. OnDestroy removes the same method groups, which compare
        /// equal, so every listener added here is also removed there.
        /// </summary>
        private void Awake()
        {
            confirmSpawnButton.onClick.AddListener(OnSpawnConfirmed);
            faceShipButton.onClick.AddListener(OnFaceShipButton);
            faceOriginButton.onClick.AddListener(OnFaceOriginButton);
            faceRandomButton.onClick.AddListener(OnFaceRandomButton);
            spawnMultipleConfirmSpawnButton.onClick.AddListener(OnSpawnMultipleConfirmed);
            spawnMultipleFaceShipButton.onClick.AddListener(OnSpawnMultipleFaceShipButton);
            spawnMultipleFaceOriginButton.onClick.AddListener(OnSpawnMultipleFaceOriginButton);
            spawnMultipleFaceRandomButton.onClick.AddListener(OnSpawnMultipleFaceRandomButton);
            browseButton.onClick.AddListener(OnBrowseButton);
            spawnMultipleIdInputField.onValueChanged.AddListener(OnSpawnMultipleIdsValueChanged);
            pointToggle.onValueChanged.AddListener(OnPointToggleChanged);
            sphereToggle.onValueChanged.AddListener(OnSphereToggleChanged);
            discToggle.onValueChanged.AddListener(OnDiscToggleChanged);
            clusterToggle.onValueChanged.AddListener(OnClusterToggleChanged);
        }

        private void OnDestroy()
        {
            confirmSpawnButton.onClick.RemoveListener(OnSpawnConfirmed);
            faceShipButton.onClick.RemoveListener(OnFaceShipButton);
            faceOriginButton.onClick.RemoveListener(OnFaceOriginButton);
            faceRandomButton.onClick.RemoveListener(OnFaceRandomButton);
            spawnMultipleConfirmSpawnButton.onClick.RemoveListener(OnSpawnMultipleConfirmed);
            spawnMultipleFaceShipButton.onClick.RemoveListener(OnSpawnMultipleFaceShipButton);
            spawnMultipleFaceOriginButton.onClick.RemoveListener(OnSpawnMultipleFaceOriginButton);
            spawnMultipleFaceRandomButton.onClick.RemoveListener(OnSpawnMultipleFaceRandomButton);
            browseButton.onClick.RemoveListener(OnBrowseButton);
            spawnMultipleIdInputField.onValueChanged.RemoveListener(OnSpawnMultipleIdsValueChanged);
            pointToggle.onValueChanged.RemoveListener(OnPointToggleChanged);
            sphereToggle.onValueChanged.RemoveListener(OnSphereToggleChanged);
            discToggle.onValueChanged.RemoveListener(OnDiscToggleChanged);
            clusterToggle.onValueChanged.RemoveListener(OnClusterToggleChanged);

            // Hides the drag indicator and both popups so none stays visible after this component
            // is gone.
            dragToSpawnIndicator.SetVisible(false);
            popupContainer.gameObject.SetActive(false);
            spawnMultiplePopupContainer.gameObject.SetActive(false);
        }

        private void Start()
        {
            dragToSpawnIndicator.SetVisible(false);
            popupContainer.gameObject.SetActive(false);
            spawnMultiplePopupContainer.gameObject.SetActive(false);
            // If the toggle was off, setting it fires OnPointToggleChanged. If it was already on,
            // no event fires, which is why UpdateConditionalFields is also called directly.
            pointToggle.isOn = true;
            UpdateConditionalFields();

            // Cache normalized default path for the file browser
            _defaultCharacterFolderPath =
                FileUtilities.NormalizePathSeparators(Path.Combine(ConfigManager.ContentPackPath, "Characters"));
        }

        /// <summary>
        /// Copies the dragged item's look and moves the indicator to the cursor before showing it,
        /// so it never appears at its previous position.
        /// </summary>
        internal void OnBlipBeginDrag(FdSpawnTrayItemUi draggedCharacter)
        {
            dragToSpawnIndicator.CopyFromBlip(draggedCharacter);
            MoveDragIndicatorToMousePoint();
            dragToSpawnIndicator.SetVisible(true);
        }

        internal void OnBlipDrag()
        {
            MoveDragIndicatorToMousePoint();
        }

        /// <summary>
        /// The indicator is hidden on every drop. The popup opens only when the cursor is inside
        /// the sensor area. A drop elsewhere returns early and leaves the stored id and config
        /// unchanged.
        /// </summary>
        internal void OnBlipEndDrag(FdSpawnTrayItemUi draggedCharacter)
        {
            MoveDragIndicatorToMousePoint();
            dragToSpawnIndicator.SetVisible(false);

            if (!RectTransformUtility.RectangleContainsScreenPoint(sensorArea, Input.mousePosition))
            {
                return;
            }

            _characterIdToSpawn = draggedCharacter.Id;
            _characterConfigToSpawn = draggedCharacter.CharacterConfig;

            // Converts the cursor into a sensor-space point at the screen's current view angle,
            // with the hidden coordinate fixed at 0.
            Vector3 sensorPoint = fdSensors.CalculateSensorPoint(
                blipContainer,
                hiddenCoordinate: 0f,
                Input.mousePosition,
                viewAngleDegrees: fdSensorScreenUi.ViewAngleDegrees);

            // The y field shows sensorPoint.z and the z field shows sensorPoint.y. With "0.#"
            // formatting, a point of (12.34, 0, -5.06) gives x "12.3", y "-5.1" and z "0".
            xPosInputField.text = sensorPoint.x.ToString("0.#", CultureInfo.CurrentCulture);
            yPosInputField.text = sensorPoint.z.ToString("0.#", CultureInfo.CurrentCulture);
            zPosInputField.text = sensorPoint.y.ToString("0.#", CultureInfo.CurrentCulture);
            // Clears any label left over from a previous spawn.
            positionLabelInputField.text = string.Empty;

            UpdateSpawnConfirmationUI(draggedCharacter);

            PositionSpawnConfirmationPopup();
            popupContainer.gameObject.SetActive(true);
        }

        /// <summary>
        /// Runs from the confirm button. If any position field fails to parse, it logs and returns
        /// with the popup still open. Otherwise it sends one spawn cue and closes the popup.
        /// </summary>
        private void OnSpawnConfirmed()
        {
            if (!TryParseFloat(xPosInputField.text, out float x) ||
                !TryParseFloat(yPosInputField.text, out float y) ||
                !TryParseFloat(zPosInputField.text, out float z))
            {
                Debug.LogWarning($"[FdSensorScreenSpawnUi] Invalid position input in the spawn confirmation popup: " +
                                 $"x = {xPosInputField.text}, y = {yPosInputField.text}, z = {zPosInputField.text}.");
                return;
            }

            // Writes the parsed values back in normalized form without firing change events. Under
            // en-US, "1,234.56" fails the current-culture parse, succeeds on the invariant
            // fallback, and is shown as "1234.6".
            xPosInputField.SetTextWithoutNotify(x.ToString("0.#", CultureInfo.CurrentCulture));
            yPosInputField.SetTextWithoutNotify(y.ToString("0.#", CultureInfo.CurrentCulture));
            zPosInputField.SetTextWithoutNotify(z.ToString("0.#", CultureInfo.CurrentCulture));

            // Anonymous objects become the cue payload, so their property names (x, y, z) are the
            // keys sent. The y value here comes from the y field, which was filled from
            // sensorPoint.z.
            var spawnPosition = new { x, y, z };
            string rotateToFace = rotateToFaceInputField.text.Trim();
            // An empty or whitespace-only face target is sent as "Origin".
            string defaultRotate = string.IsNullOrEmpty(rotateToFace) ? "Origin" : rotateToFace;
            var rotateOffset = new { x = 0.0f, y = 0.0f, z = 0.0f };

            // The style is "Warp" only when the warp toggle is on. In every other case it is
            // "Appear".
            string spawnTransitionDestination = "Appear";
            if (warpToggle.isOn)
            {
                spawnTransitionDestination = "Warp";
            }

            // Registers the id with the sensor screen before the cue executes.
            fdSensorScreenUi.WatchForAutoSelectCharacter(_characterIdToSpawn);

            // Starts empty. Each field below is set only when the popup value differs from the
            // config.
            var spawnOverrides = new CharacterSpawnOverrides();

            // Exact string comparison, so any change in case or whitespace counts as an override.
            // The name field was filled from ResolvedName, falling back to Id, so an unedited name
            // still becomes an override whenever that differs from the config name.
            if (nameInputField.text != _characterConfigToSpawn.name)
            {
                spawnOverrides.name = nameInputField.text;
            }

            if (classificationInputField.text != _characterConfigToSpawn.classification)
            {
                spawnOverrides.classification = classificationInputField.text;
            }

            // A null CommSignal counts as false, matching how UpdateSpawnConfirmationUI sets the
            // toggle.
            if (commSignalToggle.isOn != _characterConfigToSpawn.CommSignal.GetValueOrDefault())
            {
                spawnOverrides.CommSignal = commSignalToggle.isOn;
            }

            // Compares against the config size, or DefaultSize when it is null.
            // Mathf.Approximately stops float noise from producing an override. An unparsable size
            // is logged and skipped, but the spawn still goes ahead, unlike a bad position.
            float baseSize = _characterConfigToSpawn.Size ?? CharacterConfig.DefaultSize;
            if (TryParseFloat(sizeInputField.text, out float size))
            {
                sizeInputField.SetTextWithoutNotify(size.ToString(CultureInfo.CurrentCulture));
                if (!Mathf.Approximately(size, baseSize))
                {
                    spawnOverrides.Size = size;
                }
            }
            else
            {
                Debug.LogWarning(
                    $"[FdSensorScreenSpawnUi] Invalid size input in the spawn confirmation popup: {sizeInputField.text}.");
            }

            // Sends a one-element id list with no target object id, unlike the multiple spawn.
            Cue.CreateAndExecute("Stage.SpawnCharacter",
                new
                {
                    ids = new List<string> { _characterIdToSpawn },
                    positionLabel = positionLabelInputField.text.Trim(),
                    position = spawnPosition,
                    rotateToFace = defaultRotate,
                    rotation = rotateOffset,
                    style = spawnTransitionDestination,
                    overrides = spawnOverrides,
                });

            popupContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture with group separators
        /// allowed. Under a German culture, "3.5" fails the first parse and reads as 3.5 on the
        /// second. Under en-US, "3,5" fails the first parse and reads as 35 on the second.
        /// </summary>
        private static bool TryParseFloat(string text, out float result)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result) ||
                   float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Both attempts allow group separators, so "1,000" parses as 1000 under en-US. Empty text
        /// fails both attempts and returns false.
        /// </summary>
        private static bool TryParseInt(string text, out int result)
        {
            return int.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result) ||
                   int.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// A null camera makes Unity treat the screen point as belonging to a screen-space overlay
        /// canvas. The result is in the parent's local space, which is what anchoredPosition
        /// expects.
        /// </summary>
        private void MoveDragIndicatorToMousePoint()
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(dragToSpawnIndicatorParent, Input.mousePosition,
                null,
                out Vector2 localPos);
            var position = new Vector2(localPos.x, localPos.y);
            dragToSpawnIndicator.SetAnchoredPosition(position);
        }

        /// <summary>
        /// Fills the single-spawn popup from the dropped item. These values are the baseline that
        /// OnSpawnConfirmed compares against when deciding which overrides to send.
        /// </summary>
        private void UpdateSpawnConfirmationUI(FdSpawnTrayItemUi sourceItem)
        {
            nameInputField.text = sourceItem.ResolvedName ?? sourceItem.Id;
            classificationInputField.text = sourceItem.CharacterConfig.classification ?? string.Empty;
            idLabel.text = sourceItem.CharacterConfig.id ?? string.Empty;
            // With no Image on the item, the sprite is cleared rather than keeping the previous
            // character's sprite.
            confirmationObjectSprite.sprite = sourceItem.Image != null ? sourceItem.Image.sprite : null;
            string colorToApply = sourceItem.ResolvedColorHex;
            confirmationObjectSprite.color = !string.IsNullOrEmpty(colorToApply) &&
                                             ColorUtility.TryParseHtmlString(colorToApply, out var spriteColor)
                ? spriteColor
                : DefaultSpriteColor;
            commSignalToggle.isOn = sourceItem.CharacterConfig.CommSignal ?? false;
            sizeInputField.text =
                (sourceItem.CharacterConfig.Size ?? CharacterConfig.DefaultSize).ToString(CultureInfo.CurrentCulture);

            // A normalized position of 1 scrolls to the top, so each new popup opens at its first
            // field.
            scrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Places the popup at the cursor, clamped to a range symmetric about the container's
        /// center. For a 1920x1080 container and a 400x600 popup, xClamp = (1920 - 400) * 0.5 - 20
        /// = 740 and yClamp = (1080 - 600) * 0.5 - 20 = 220, so a local x of 900 becomes 740.
        /// </summary>
        private void PositionSpawnConfirmationPopup()
        {
            Vector3 mousePosition = Input.mousePosition;
            // Passes the screen pixel point straight to InverseTransformPoint. On an overlay
            // canvas, world units match screen pixels.
            Vector3 localPopupPosition = popupContainer.InverseTransformPoint(mousePosition);

            float xClamp = (popupContainer.rect.width - confirmationPopup.rect.width) * 0.5f - PopupBuffer;
            float yClamp = (popupContainer.rect.height - confirmationPopup.rect.height) * 0.5f - PopupBuffer;
            localPopupPosition.x = Mathf.Clamp(localPopupPosition.x, -xClamp, xClamp);
            localPopupPosition.y = Mathf.Clamp(localPopupPosition.y, -yClamp, yClamp);

            confirmationPopup.anchoredPosition = localPopupPosition;
        }

        /// <summary>
        /// Fills the face-target field with a preset name, which OnSpawnConfirmed sends unchanged
        /// as rotateToFace.
        /// </summary>
        private void OnFaceShipButton()
        {
            rotateToFaceInputField.text = "PlayerShip";
        }

        private void OnFaceOriginButton()
        {
            rotateToFaceInputField.text = "Origin";
        }

        private void OnFaceRandomButton()
        {
            rotateToFaceInputField.text = "Random";
        }

        /// <summary>
        /// Uses the same drop test and axis mapping as OnBlipEndDrag but takes no item, because the
        /// ids are entered in the popup. The popup is shown before its fields are reset.
        /// </summary>
        internal void OnSpawnMultipleBlipEndDrag()
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint(sensorArea, Input.mousePosition))
            {
                return;
            }

            Vector3 sensorPoint = fdSensors.CalculateSensorPoint(
                blipContainer,
                hiddenCoordinate: 0f,
                Input.mousePosition,
                viewAngleDegrees: fdSensorScreenUi.ViewAngleDegrees);

            spawnMultipleXPosInputField.text = sensorPoint.x.ToString("0.#", CultureInfo.CurrentCulture);
            spawnMultipleYPosInputField.text = sensorPoint.z.ToString("0.#", CultureInfo.CurrentCulture);
            spawnMultipleZPosInputField.text = sensorPoint.y.ToString("0.#", CultureInfo.CurrentCulture);
            spawnMultiplePositionLabelInputField.text = string.Empty;

            PositionSpawnMultipleConfirmationPopup();
            spawnMultiplePopupContainer.gameObject.SetActive(true);

            UpdateSpawnMultipleConfirmationUI();
        }

        /// <summary>
        /// Setting the text may fire OnSpawnMultipleIdsValueChanged. The button is hidden
        /// explicitly as well, because no event fires when the field was already empty. Count,
        /// shape, radius and height fields keep their values from earlier openings.
        /// </summary>
        private void UpdateSpawnMultipleConfirmationUI()
        {
            spawnMultipleIdInputField.text = string.Empty;
            _spawnMultipleCharacterIds.Clear();
            SetSpawnMultipleConfirmButtonVisibility(visible: false);

            spawnMultipleScrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Same clamping as PositionSpawnConfirmationPopup, applied to the multiple-spawn popup and
        /// its container.
        /// </summary>
        private void PositionSpawnMultipleConfirmationPopup()
        {
            Vector3 mousePosition = Input.mousePosition;
            Vector3 localPopupPosition = spawnMultiplePopupContainer.InverseTransformPoint(mousePosition);

            float xClamp = (spawnMultiplePopupContainer.rect.width - spawnMultipleConfirmationPopup.rect.width) * 0.5f - PopupBuffer;
            float yClamp = (spawnMultiplePopupContainer.rect.height - spawnMultipleConfirmationPopup.rect.height) * 0.5f - PopupBuffer;
            localPopupPosition.x = Mathf.Clamp(localPopupPosition.x, -xClamp, xClamp);
            localPopupPosition.y = Mathf.Clamp(localPopupPosition.y, -yClamp, yClamp);

            spawnMultipleConfirmationPopup.anchoredPosition = localPopupPosition;
        }

        /// <summary>
        /// Preset face targets for the multiple popup, sent as rotateToFace on confirm.
        /// </summary>
        private void OnSpawnMultipleFaceShipButton()
        {
            spawnMultipleRotateToFaceInputField.text = "PlayerShip";
        }

        private void OnSpawnMultipleFaceOriginButton()
        {
            spawnMultipleRotateToFaceInputField.text = "Origin";
        }

        private void OnSpawnMultipleFaceRandomButton()
        {
            spawnMultipleRotateToFaceInputField.text = "Random";
        }

        /// <summary>
        /// Shows the confirm button when the trimmed text is non-empty. Input like "; ;" still
        /// shows it, but confirm then finds no ids, logs a warning and returns.
        /// </summary>
        private void OnSpawnMultipleIdsValueChanged(string value)
        {
            SetSpawnMultipleConfirmButtonVisibility(visible: !string.IsNullOrEmpty(value.Trim()));
        }

        /// <summary>
        /// Opens a multi-select browser filtered to the character extensions, starting in the last
        /// saved directory. The chosen paths arrive asynchronously in ReadCharacters.
        /// </summary>
        private void OnBrowseButton()
        {
            ExtensionFilter[] extensionFilters = { new ExtensionFilter("Character", _characterExtensions) };
            string lastGoodDirectory = PlayerPrefs.GetString("Last Good Character Directory",
                _defaultCharacterFolderPath);
            StandaloneFileBrowser.OpenFilePanelAsync("Select Characters", lastGoodDirectory, extensionFilters,
                true, ReadCharacters);
        }

        /// <summary>
        /// Receives an empty array when the browser is cancelled. A file that fails to read or
        /// parse stops the loop at that point. Ids from earlier files in the same selection stay in
        /// the list, but the field text and the saved directory are not updated.
        /// </summary>
        private void ReadCharacters(string[] inputPaths)
        {
            if (inputPaths.Length == 0)
            {
                return;
            }

            string newDirectory = string.Empty;

            foreach (string inputPath in inputPaths)
            {
                if (!FileUtilities.TryReadFromFile(inputPath, out string jsonData))
                {
                    Debug.LogError($"[FdSensorScreenSpawnUi] Failed to Character data from file: {inputPath}.");
                    return;
                }

                // Only the id of the parsed object is kept.
                if (!JsonHelper.TryDeserializeObject<MultipurposeStringIdCue>(jsonData,
                        out var newCharacterData))
                {
                    Debug.LogError($"[FdSensorScreenSpawnUi] Failed to parse Character data from file: {inputPath}.");
                    return;
                }

                // Ids are appended without a duplicate check, and the directory of the last file
                // read is the one that is saved.
                _spawnMultipleCharacterIds.Add(newCharacterData.id);
                newDirectory = Path.GetDirectoryName(inputPath);
            }

            if (!string.IsNullOrWhiteSpace(newDirectory))
            {
                PlayerPrefs.SetString("Last Good Character Directory", newDirectory);
            }

            // The "; " separator matches the Split(';') plus Trim in OnSpawnMultipleConfirmed. Ids
            // "a" and "b" become "a; b" and split back into "a" and "b".
            spawnMultipleIdInputField.text = string.Join("; ", _spawnMultipleCharacterIds);
        }

        /// <summary>
        /// Off events are ignored, so each shape change is handled by the toggle that turned on.
        /// </summary>
        private void OnPointToggleChanged(bool isOn)
        {
            if(!isOn) return;
            UpdateConditionalFields();
        }

        private void OnSphereToggleChanged(bool isOn)
        {
            if(!isOn) return;
            UpdateConditionalFields();
        }

        private void OnDiscToggleChanged(bool isOn)
        {
            if(!isOn) return;
            UpdateConditionalFields();
        }

        private void OnClusterToggleChanged(bool isOn)
        {
            if(!isOn) return;
            UpdateConditionalFields();
        }

        /// <summary>
        /// Point shows no extra fields. Sphere shows outer and inner radius, Disc shows all three,
        /// and Cluster shows outer radius only. The checks run in the same order as in
        /// OnSpawnMultipleConfirmed, so the first toggle found on decides both. If no toggle is on,
        /// visibility is left as it was.
        /// </summary>
        private void UpdateConditionalFields()
        {
            if (pointToggle.isOn)
            {
                outerRadiusContainer.SetActive(false);
                innerRadiusContainer.SetActive(false);
                heightContainer.SetActive(false);
            }
            else if (sphereToggle.isOn)
            {
                outerRadiusContainer.SetActive(true);
                innerRadiusContainer.SetActive(true);
                heightContainer.SetActive(false);
            }
            else if (discToggle.isOn)
            {
                outerRadiusContainer.SetActive(true);
                innerRadiusContainer.SetActive(true);
                heightContainer.SetActive(true);
            }
            else if (clusterToggle.isOn)
            {
                outerRadiusContainer.SetActive(true);
                innerRadiusContainer.SetActive(false);
                heightContainer.SetActive(false);
            }
        }

        private void OnSpawnMultipleConfirmed()
        {
            // Splits on ';', trims each part and drops empty entries, so "a; ;b" yields ["a",
            // "b"].
            string[] characterIds = spawnMultipleIdInputField.text
                .Split(';')
                .AsValueEnumerable()
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Cast<string>()
                .ToArray();

            // Without ids, it logs a warning and returns with the popup still open.
            if (characterIds.Length == 0)
            {
                Debug.LogWarning(
                    $"[FdSensorScreenSpawnUi] No character IDs provided in the spawn multiple confirmation popup.");
                return;
            }

            // An invalid count is logged and replaced with 0, and the spawn still proceeds.
            if (!TryParseInt(spawnMultipleCountInputField.text, out int count))
            {
                Debug.LogWarning(
                    $"[FdSensorScreenSpawnUi] Invalid count input in the spawn multiple confirmation popup: Count = {spawnMultipleCountInputField.text}");
                count = 0;
            }

            // Falls back to "Point" when no other shape toggle is on.
            string spawnOrientation = "Point";
            if (sphereToggle.isOn)
            {
                spawnOrientation = "Sphere";
            }
            else if (discToggle.isOn)
            {
                spawnOrientation = "Disc";
            }
            else if (clusterToggle.isOn)
            {
                spawnOrientation = "Cluster";
            }

            // Radii and height are parsed even when their fields are hidden for the chosen shape.
            // A blank hidden field therefore logs a warning and is sent as 0.
            if (!TryParseFloat(outerRadiusInputField.text, out float outerRadius))
            {
                Debug.LogWarning(
                    $"[FdSensorScreenSpawnUi] Invalid outer radius input in the spawn multiple confirmation popup: Outer Radius = {outerRadiusInputField.text}");
                outerRadius = 0f;
            }

            if (!TryParseFloat(innerRadiusInputField.text, out float innerRadius))
            {
                Debug.LogWarning(
                    $"[FdSensorScreenSpawnUi] Invalid inner radius input in the spawn multiple confirmation popup: Inner Radius = {innerRadiusInputField.text}");
                innerRadius = 0f;
            }

            if (!TryParseFloat(heightInputField.text, out float height))
            {
                Debug.LogWarning(
                    $"[FdSensorScreenSpawnUi] Invalid height input in the spawn multiple confirmation popup: Height = {heightInputField.text}");
                height = 0f;
            }

            // Unlike count and radii, a bad position aborts the spawn and leaves the popup open.
            if (!TryParseFloat(spawnMultipleXPosInputField.text, out float x) ||
                !TryParseFloat(spawnMultipleYPosInputField.text, out float y) ||
                !TryParseFloat(spawnMultipleZPosInputField.text, out float z))
            {
                Debug.LogWarning($"[FdSensorScreenSpawnUi] Invalid position input in the spawn multiple confirmation popup: " +
                                 $"x = {spawnMultipleXPosInputField.text}, y = {spawnMultipleYPosInputField.text}, z = {spawnMultipleZPosInputField.text}.");
                return;
            }

            spawnMultipleXPosInputField.SetTextWithoutNotify(x.ToString("0.#", CultureInfo.CurrentCulture));
            spawnMultipleYPosInputField.SetTextWithoutNotify(y.ToString("0.#", CultureInfo.CurrentCulture));
            spawnMultipleZPosInputField.SetTextWithoutNotify(z.ToString("0.#", CultureInfo.CurrentCulture));

            var spawnPosition = new { x, y, z };
            string rotateToFace = spawnMultipleRotateToFaceInputField.text.Trim();
            string defaultRotate = string.IsNullOrEmpty(rotateToFace) ? "Origin" : rotateToFace;
            var rotateOffset = new { x = 0.0f, y = 0.0f, z = 0.0f };

            string spawnTransitionDestination = "Appear";
            if (spawnMultipleWarpToggle.isOn)
            {
                spawnTransitionDestination = "Warp";
            }

            // Auto-select the first character ID in the list.
            fdSensorScreenUi.WatchForAutoSelectCharacter(characterIds[0]);

            // Sends every id in one cue, with no overrides, targeted at the assigned ship's id.
            // fdSensors.AssignedShip must therefore be set.
            Cue.CreateAndExecute("Stage.SpawnCharacter",
                new
                {
                    ids = characterIds,
                    count = count,
                    shape = spawnOrientation,
                    positionLabel = spawnMultiplePositionLabelInputField.text.Trim(),
                    position = spawnPosition,
                    outerRadius = outerRadius,
                    innerRadius = innerRadius,
                    height = height,
                    rotateToFace = defaultRotate,
                    rotation = rotateOffset,
                    style = spawnTransitionDestination
                },
                targetObjectId: fdSensors.AssignedShip.Id);

            spawnMultiplePopupContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Exactly one of the confirm button and its prompt is active at any time.
        /// </summary>
        private void SetSpawnMultipleConfirmButtonVisibility(bool visible)
        {
            spawnMultipleConfirmSpawnButton.gameObject.SetActive(visible);
            confirmButtonPrompt.SetActive(!visible);
        }
    }
}
