/*
 * Loads the Flight Director configuration from the content pack on Start and announces completion
 * through OnConfigLoaded. A file in the Custom subfolder wins when it exists and reads; otherwise
 * the default file beside it is read, and if reading or JSON parsing fails the inspector-assigned
 * fallback is used. Listeners read the FlightDirectorConfig property from their event handler, as
 * FdKeyboardHotkeyController does.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using EditorAttributes;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.FlightDirector
{
    public class FdConfigLoader : MonoBehaviour
    {
        [SerializeField, ReadOnly] private FlightDirectorConfig flightDirectorConfig;
        [SerializeField] private FlightDirectorConfig fallback;

        public FlightDirectorConfig FlightDirectorConfig => flightDirectorConfig;

        public event Action OnConfigLoaded;

        private const string Subfolder = "FlightDirector";
        private const string CustomSubfolder = "Custom";
        private const string FileName = "FlightDirector.json";

        private void Start()
        {
            // Forget starts the load without awaiting it, so Start returns before any file is
            // read.
            LoadConfig().Forget();
        }

        private async UniTaskVoid LoadConfig()
        {
            var config = await LoadConfigAsync();
            // Stored before the event is raised so handlers see the new config.
            flightDirectorConfig = config;
            OnConfigLoaded?.Invoke();
        }

        private async UniTask<FlightDirectorConfig> LoadConfigAsync()
        {
            var contentPackPath = ConfigManager.ContentPackPath;

            // For a content pack at Packs/A this gives
            // Packs/A/FlightDirector/Custom/FlightDirector.json, and the next line gives
            // Packs/A/FlightDirector/FlightDirector.json.
            var customConfigPath = FileUtilities.NormalizePathSeparators(Path.Combine(contentPackPath, Subfolder, CustomSubfolder, FileName));
            var defaultConfigPath = FileUtilities.NormalizePathSeparators(Path.Combine(contentPackPath, Subfolder, FileName));

            // Attempt to read custom config first if it exists
            string content = null;
            var readSuccess = false;
            if (File.Exists(customConfigPath))
            {
                readSuccess = await FileUtilities.TryReadFromFileAsync(customConfigPath, c => content = c);
            }

            // A custom file that exists but fails to read falls through to the default file, not
            // straight to the fallback.
            if (readSuccess)
            {
                Debug.Log($"[FdConfigLoader] Loaded custom Flight Director config from: {customConfigPath}");
            }
            else
            {
                readSuccess = await FileUtilities.TryReadFromFileAsync(defaultConfigPath, c => content = c);
            }

            if (!readSuccess)
            {
                Debug.LogError($"[FdConfigLoader] Failed to read Flight Director config data from: {defaultConfigPath}. Using fallback.");
                return fallback;
            }

            // Deserialize and return config
            if (!JsonHelper.TryDeserializeObject(content, out FlightDirectorConfig flightDirectorConfig))
            {
                // Also reached when a custom file read but did not parse; the default file is not
                // tried in that case.
                Debug.LogError($"[FdConfigLoader] Failed to parse Flight Director config data: {content}. Using fallback.");
                return fallback;
            }

            return flightDirectorConfig;
        }
    }
}
