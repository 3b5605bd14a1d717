/*
 * Edits a file-path cue entry, either by typing or by picking a file in a native dialog that opens
 * at a base directory. Populate stores the base directory and a single extension filter for the
 * dialog. A picked file has the base directory removed and is stored as a relative path with
 * forward slashes, while typed text is stored exactly as entered.
 */
using VALVATOR.Scripting;
using TMPro;
using SFB;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for selecting a file within a Cue relative to an assigned file directory.
    /// Instantiate this prefab whenever it is necessary to select files relative to a given directory.
    /// The browse button opens the file dialog at the assigned directory.
    /// </summary>
    public class CuePropertyUiRelativePathEntry : CuePropertyUiBase
    {
        [SerializeField]
        private TMP_InputField inputField;

        [SerializeField]
        private Button browserButton;

        private string _basePath;

        private ExtensionFilter[] _extensions;

        private void OnEnable()
        {
            inputField.onEndEdit.AddListener(OnEndEdit);
            browserButton.onClick.AddListener(OnBrowseButtonClick);
        }

        private void OnDisable()
        {
            inputField.onEndEdit.RemoveListener(OnEndEdit);
            browserButton.onClick.RemoveListener(OnBrowseButtonClick);
        }

        private void OnEndEdit(string value)
        {
            Cue.Data[Key] = value;
        }

        private void OnBrowseButtonClick()
        {
            // The dialog runs asynchronously; its callback passes the chosen paths to ProcessPaths
            // together with the current base directory.
            StandaloneFileBrowser.OpenFilePanelAsync(
                "Open File",
                _basePath,
                _extensions,
                false,
                paths => { ProcessPaths(paths, _basePath); });
        }

        private void ProcessPaths(string[] inputPaths, string directory)
        {
            // An empty result leaves both the field and the cue data unchanged.
            if (inputPaths.Length == 0)
            {
                return;
            }

            // Only the first path is used, and every occurrence of the base directory is removed:
            // base C:/Show/Media and pick C:/Show/Media/clips/a.wav give /clips/a.wav, which then
            // becomes clips/a.wav; a file outside the base directory keeps its full path.
            var rawPath = inputPaths[0]
                .NormalizePathSeparators()
                .Replace(directory.NormalizePathSeparators(), "");
            rawPath = rawPath.Replace("\\", "/");

            if (rawPath.StartsWith("/"))
            {
                rawPath = rawPath[1..];
            }

            inputField.SetTextWithoutNotify(rawPath);
            Cue.Data[Key] = rawPath;
        }

        internal void Populate(
            global::VALVATOR.Scripting.Cue cue,
            string key,
            string value,
            string basePath,
            string extensionLabel,
            string[] extensions)
        {
            base.Populate(cue, key, value);
            _basePath = basePath;
            _extensions = new ExtensionFilter[]
            {
                new ExtensionFilter(extensionLabel, extensions)
            };

            if (value == null)
            {
                return;
            }

            inputField.SetTextWithoutNotify(value);
        }
    }
}
