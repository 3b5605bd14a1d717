/*
 * Builds a viewscreen overlay command for the assigned ship from the panel's controls and sends
 * it. Awake wires the toggles, the color fields and pickers, the browse buttons, play/stop and the
 * preset combo box, and it subscribes to the config loader, which later fills the preset list.
 * Each browse button opens an async file dialog and trims the chosen path so it is relative to a
 * content-pack folder. Video and sound paths are then resolved to ids through request signals.
 * Choosing a preset copies its values into the controls. Play reads the controls into one
 * parameter object for the set-overlay cue, and Stop sends the stop cue.
 */
using System.IO;
using SFB;
using UnityEngine;
using UnityEngine.UI;
using VALVATOR.Config;
using deVoid.Utils;
using TMPro;
using System;
using System.Linq;
using VALVATOR.Scripting;
using VALVATOR.UI;
using ColorPicker;
using Newtonsoft.Json.Linq;
using Template.Scripts.Utilities;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdViewscreenOverlayUi : MonoBehaviour
    {
        /// <summary>
        /// Its Id is the target of both cues this panel executes.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;

        /// <summary>
        /// Provides the FlightDirectorConfig whose viewscreenOverlayPresets fill the combo box and
        /// are looked up by label.
        /// </summary>
        [SerializeField] private FdConfigLoader configLoader;

        [Header("Presets")]
        [SerializeField] private UnityEngine.UI.Extensions.AutoCompleteComboBoxModified presetComboBox;

        [Header("Background Type")]
        [SerializeField] private Toggle videoToggle;
        [SerializeField] private Toggle imageToggle;
        [SerializeField] private Toggle colorToggle;
        [SerializeField] private Toggle noBackgroundToggle;

        [Header("Video")]
        [SerializeField] private TMP_InputField videoInputField;
        [SerializeField] private Button videoBrowseButton;

        [Header("Image")]
        [SerializeField] private TMP_InputField imageInputField;
        [SerializeField] private Button imageBrowseButton;

        [Header("Background Color")]
        [SerializeField] private TMP_InputField backgroundColorInputField;
        [SerializeField] private ColorPicker.ColorPicker backgroundColorPicker;
        [SerializeField] private Image backgroundColorPreview;

        [Header("Background Opacity")]
        [SerializeField] private GameObject backgroundOpacityContainer;
        [SerializeField] private SliderEntryWidget opacityEntryWidget;

        [Header("Foreground Type")]
        [SerializeField] private Toggle textToggle;
        [SerializeField] private Toggle specialProcedureToggle;
        [SerializeField] private Toggle noForegroundToggle;

        [Header("Text")]
        [SerializeField] private TMP_InputField textInputField;

        [Header("Horizontal Alignment")]
        [SerializeField] private Toggle leftToggle;
        [SerializeField] private Toggle centerToggle;
        [SerializeField] private Toggle rightToggle;

        [Header("Vertical Alignment")]
        [SerializeField] private Toggle topToggle;
        [SerializeField] private Toggle middleToggle;
        [SerializeField] private Toggle bottomToggle;

        [Header("Text Color")]
        [SerializeField] private TMP_InputField textColorInputField;
        [SerializeField] private ColorPicker.ColorPicker textColorPicker;
        [SerializeField] private Image textColorPreview;

        [Header("Other Text Options")]
        [SerializeField] private Toggle typingToggle;
        [SerializeField] private Toggle hideWhenDoneToggle;

        [Header("Sound Effect")]
        [SerializeField] private TMP_InputField soundEffectInputField;
        [SerializeField] private Button soundEffectBrowseButton;

        [Header("Start / Stop")]
        [SerializeField] private Button playButton;
        [SerializeField] private Button stopButton;

        private void Awake()
        {
            // All four background toggles share one handler, which ignores the bool argument and
            // recomputes visibility from the current toggle states.
            videoToggle.onValueChanged.AddListener(OnBackgroundTypeChanged);
            imageToggle.onValueChanged.AddListener(OnBackgroundTypeChanged);
            colorToggle.onValueChanged.AddListener(OnBackgroundTypeChanged);
            noBackgroundToggle.onValueChanged.AddListener(OnBackgroundTypeChanged);

            // Hooking both events updates the preview while typing and again when editing ends.
            backgroundColorInputField.onValueChanged.AddListener(OnBackgroundColorInputFieldChanged);
            backgroundColorInputField.onEndEdit.AddListener(OnBackgroundColorInputFieldChanged);
            // A picker change writes hex text into the field, and that write also fires the
            // field's onValueChanged handler, which sets the same preview color.
            backgroundColorPicker.ColorSelectionChanged += OnBackgroundColorChanged;

            textColorInputField.onValueChanged.AddListener(OnTextColorInputFieldChanged);
            textColorInputField.onEndEdit.AddListener(OnTextColorInputFieldChanged);
            textColorPicker.ColorSelectionChanged += OnTextColorChanged;

            videoBrowseButton.onClick.AddListener(OnVideoBrowseButton);
            imageBrowseButton.onClick.AddListener(OnImageBrowseButton);
            soundEffectBrowseButton.onClick.AddListener(OnSoundEffectBrowseButton);
            playButton.onClick.AddListener(OnPlayButton);
            stopButton.onClick.AddListener(OnStopButton);
            presetComboBox.OnItemSelected.AddListener(OnPresetSelected);

            // The preset list stays empty until this event fires.
            configLoader.OnConfigLoaded += OnConfigLoaded;
        }

        private void OnDestroy()
        {
            videoToggle.onValueChanged.RemoveListener(OnBackgroundTypeChanged);
            imageToggle.onValueChanged.RemoveListener(OnBackgroundTypeChanged);
            colorToggle.onValueChanged.RemoveListener(OnBackgroundTypeChanged);
            noBackgroundToggle.onValueChanged.RemoveListener(OnBackgroundTypeChanged);

            backgroundColorInputField.onEndEdit.RemoveListener(OnBackgroundColorInputFieldChanged);
            backgroundColorPicker.ColorSelectionChanged -= OnBackgroundColorChanged;

            textColorInputField.onEndEdit.RemoveListener(OnTextColorInputFieldChanged);
            textColorPicker.ColorSelectionChanged -= OnTextColorChanged;

            videoBrowseButton.onClick.RemoveListener(OnVideoBrowseButton);
            imageBrowseButton.onClick.RemoveListener(OnImageBrowseButton);
            soundEffectBrowseButton.onClick.RemoveListener(OnSoundEffectBrowseButton);
            playButton.onClick.RemoveListener(OnPlayButton);
            stopButton.onClick.RemoveListener(OnStopButton);
            presetComboBox.OnItemSelected.RemoveListener(OnPresetSelected);

            configLoader.OnConfigLoaded -= OnConfigLoaded;
        }

        /// <summary>
        /// Setting isOn fires a toggle's listener only if the value actually changes. When it does,
        /// the opacity container is hidden for the none background.
        /// </summary>
        private void Start()
        {
            noBackgroundToggle.isOn = true;
            noForegroundToggle.isOn = true;
            opacityEntryWidget.Populate("", 0f, 1f, 1f);
        }

        /// <summary>
        /// The options are the preset labels in config order, and they are matched back by label in
        /// OnPresetSelected.
        /// </summary>
        private void OnConfigLoaded() =>
            presetComboBox.SetAvailableOptions(configLoader.FlightDirectorConfig.viewscreenOverlayPresets.Select(p => p.label).ToList());

        private void OnBackgroundTypeChanged(bool _) =>
            backgroundOpacityContainer.SetActive(imageToggle.isOn || colorToggle.isOn);

        private void OnBackgroundColorChanged(Color color)
        {
            // ToHtmlStringRGB drops alpha, so pure red becomes "#FF0000".
            var input = "#" + ColorUtility.ToHtmlStringRGB(color);
            backgroundColorInputField.text = input;
            backgroundColorPreview.color = color;
        }

        private void OnTextColorChanged(Color color)
        {
            var input = "#" + ColorUtility.ToHtmlStringRGB(color);
            textColorInputField.text = input;
            textColorPreview.color = color;
        }

        private void OnBackgroundColorInputFieldChanged(string value)
        {
            // Text that does not parse, such as a half-typed "#FF0", leaves the preview unchanged
            // instead of resetting it.
            if (ColorUtility.TryParseHtmlString(value, out var color))
                backgroundColorPreview.color = color;
        }

        private void OnTextColorInputFieldChanged(string value)
        {
            if (ColorUtility.TryParseHtmlString(value, out var color))
                textColorPreview.color = color;
        }

        private void OnVideoBrowseButton()
        {
            var extensionFilter = new[] { new ExtensionFilter("Video Files", GeneralConstants.VideoExtensions) };
            // The dialog opens in the content pack's Videos folder, and the picked file's path is
            // later made relative to that folder.
            var directory = Path.Combine(ConfigManager.ContentPackPath, "Videos");

            // The callback may run after this method returns, and it receives an array of chosen
            // paths.
            StandaloneFileBrowser.OpenFilePanelAsync("Select Video", directory, extensionFilter, false,
                (paths) => ProcessVideoPaths(paths, directory));
        }

        private void OnImageBrowseButton()
        {
            var extensionFilter = new[] { new ExtensionFilter("Image Files", GeneralConstants.ImageExtensions) };
            // This directory keeps a trailing separator, so stripping it from a picked path leaves
            // no leading slash.
            var directory = FileUtilities.NormalizePathSeparators($"{Path.Combine(ConfigManager.ContentPackPath, "Images/Viewscreen/")}");

            StandaloneFileBrowser.OpenFilePanelAsync("Select Viewscreen Image", directory, extensionFilter, false,
                (paths) => ProcessImagePaths(paths, directory));
        }

        private void ProcessImagePaths(string[] inputPaths, string directory)
        {
            // A cancelled dialog gives an empty array, which leaves the field untouched.
            if (inputPaths.Length <= 0)
                return;

            // Removes the folder part of the path. Picking ".../Images/Viewscreen/bg/stars.png"
            // yields "bg/stars.png". Replace removes every occurrence of the folder string, not
            // just a prefix. A file outside the folder keeps its full path.
            var path = FileUtilities.NormalizePathSeparators(inputPaths[0]).Replace(FileUtilities.NormalizePathSeparators(directory), "");
            path = path.Replace("\\", "/");
            // A folder string without a trailing separator leaves "/clip.mp4" behind, so the
            // leading slash is dropped.
            if (path.StartsWith("/"))
                path = path[1..];
            imageInputField.text = path;
        }

        private void ProcessVideoPaths(string[] inputPaths, string directory)
        {
            if (inputPaths.Length <= 0)
                return;

            var path = FileUtilities.NormalizePathSeparators(inputPaths[0]).Replace(FileUtilities.NormalizePathSeparators(directory), "");
            path = path.Replace("\\", "/");
            if (path.StartsWith("/"))
                path = path[1..];

            // The relative path is sent out to be matched to a video id. The answer arrives in
            // OnVideoIdReceived.
            Signals.Get<RequestVideoIdFromPathSignal>().Dispatch(path, OnVideoIdReceived);
        }

        /// <summary>
        /// A null or empty id is shown in the field as a message rather than left blank.
        /// </summary>
        private void OnVideoIdReceived(string videoId) =>
            videoInputField.text = string.IsNullOrEmpty(videoId) ? "Not found in Videos.json." : videoId;

        private void OnSoundEffectBrowseButton()
        {
            var extensionFilter = new[] { new ExtensionFilter("Sound Files", GeneralConstants.AudioExtensions) };
            var directory = Path.Combine(ConfigManager.ContentPackPath, "Audio/SoundEffects/");

            StandaloneFileBrowser.OpenFilePanelAsync("Select Sound Effect", directory, extensionFilter, false,
                (paths) => ProcessSoundEffectPaths(paths, directory));
        }

        private void ProcessSoundEffectPaths(string[] inputPaths, string directory)
        {
            if (inputPaths.Length <= 0)
                return;

            var path = FileUtilities.NormalizePathSeparators(inputPaths[0]).Replace(FileUtilities.NormalizePathSeparators(directory), "");
            path = path.Replace("\\", "/");
            if (path.StartsWith("/"))
                path = path[1..];

            // Works the same way as the video lookup, but with a sound effect id and its own
            // request signal.
            Signals.Get<FdRequestSoundEffectIdFromPathSignal>().Dispatch(path, OnSoundEffectIdReceived);
        }

        private void OnSoundEffectIdReceived(string soundEffectId) =>
            soundEffectInputField.text = string.IsNullOrEmpty(soundEffectId) ? "Not found in config .json files." : soundEffectId;

        private void OnPresetSelected(string value)
        {
            // Labels are compared exactly. If two presets share a label, the first one wins.
            var preset = configLoader.FlightDirectorConfig.viewscreenOverlayPresets
                .FirstOrDefault(p => p.label == value);
            if (preset == null)
            {
                // A label missing from the config logs this error and changes no controls.
                Debug.LogError($"Preset '{presetComboBox.Text}' not found in FlightDirector.json.");
                return;
            }

            // Skip if "CUSTOMIZE YOUR OWN"
            if (value.ToLowerInvariant() == "customize your own")
                return;

            // Type strings are matched ignoring case, and any unrecognised value selects no
            // background.
            switch (preset.backgroundType.ToLowerInvariant())
            {
                case "video": videoToggle.isOn = true; break;
                case "image": imageToggle.isOn = true; break;
                case "color": colorToggle.isOn = true; break;
                default:      noBackgroundToggle.isOn = true; break;
            }
            videoInputField.text = preset.videoId;
            imageInputField.text = preset.imagePath;
            backgroundColorInputField.text = preset.backgroundColor;
            // The opacity value is set without notifying the widget's listeners.
            opacityEntryWidget.SetValueWithoutNotify(preset.backgroundOpacity);

            // Any value other than text or specialprocedure selects no foreground.
            switch (preset.foregroundType.ToLowerInvariant())
            {
                case "text":             textToggle.isOn = true; break;
                case "specialprocedure": specialProcedureToggle.isOn = true; break;
                default:                 noForegroundToggle.isOn = true; break;
            }
            textColorInputField.text = preset.textColor;
            // Lines are joined with "; ", and Play splits them on ';'. So ["Hi","Bye"] becomes
            // "Hi; Bye" in the field and goes back out as ["Hi","Bye"]. A line that itself
            // contains ';' comes back as two entries.
            textInputField.text = string.Join("; ", preset.text);

            // Unknown horizontal values fall back to center, just as the vertical ones below fall
            // back to middle.
            switch (preset.horizontalAlignment.ToLowerInvariant())
            {
                case "left":  leftToggle.isOn = true; break;
                case "right": rightToggle.isOn = true; break;
                default:      centerToggle.isOn = true; break;
            }

            switch (preset.verticalAlignment.ToLowerInvariant())
            {
                case "top":    topToggle.isOn = true; break;
                case "bottom": bottomToggle.isOn = true; break;
                default:       middleToggle.isOn = true; break;
            }

            typingToggle.isOn = preset.typing;
            hideWhenDoneToggle.isOn = preset.hideWhenDone;

            soundEffectInputField.text = preset.soundEffectId;
        }

        private void OnPlayButton()
        {
            // Checks run in order, and the first toggle found on sets the value. With none on,
            // "None" is kept, and the same applies to the foreground type and both alignments.
            var backgroundType = "None";
            if (videoToggle.isOn)
                backgroundType = "Video";
            else if (imageToggle.isOn)
                backgroundType = "Image";
            else if (colorToggle.isOn)
                backgroundType = "Color";

            var foregroundType = "None";
            if (textToggle.isOn)
                foregroundType = "Text";
            else if (specialProcedureToggle.isOn)
                foregroundType = "SpecialProcedure";

            var horizontalAlignment = "Center";
            if (leftToggle.isOn)
                horizontalAlignment = "Left";
            else if (rightToggle.isOn)
                horizontalAlignment = "Right";

            var verticalAlignment = "Middle";
            if (topToggle.isOn)
                verticalAlignment = "Top";
            else if (bottomToggle.isOn)
                verticalAlignment = "Bottom";

            // "Hello; ; World" becomes ["Hello","World"], and an empty field gives an empty array.
            // Cast<object> passes an object array, so each string becomes its own array element.
            var text = new JArray(textInputField.text.Split(';')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Cast<object>()
                .ToArray());
            // The property names match the preset fields read in OnPresetSelected. The color and
            // id fields are sent as raw text, without checking that they parse.
            Cue.CreateAndExecute(
                "Visuals.SetViewscreenOverlay",
                new { backgroundType, videoId = videoInputField.text, imagePath = imageInputField.text, backgroundColor = backgroundColorInputField.text,
                      backgroundOpacity = opacityEntryWidget.Value, foregroundType, text, horizontalAlignment, verticalAlignment,
                      textColor = textColorInputField.text, typing = typingToggle.isOn, hideWhenDone = hideWhenDoneToggle.isOn, soundEffectId = soundEffectInputField.text
                },
                assignedShip.Id);
        }

        /// <summary>
        /// The stop cue takes no parameters and targets only the assigned ship.
        /// </summary>
        private void OnStopButton() =>
            Cue.CreateAndExecute("Visuals.StopViewscreenOverlay", new { }, assignedShip.Id);
    }
}
