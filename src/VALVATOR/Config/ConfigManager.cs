using System;
using System.IO;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using UnityEngine;

namespace VALVATOR.Config
{
    /// <summary>
    /// The central entry to the configuration: where the content pack lives, which ship config and default script
    /// are selected, and the load status of the content pack, the selected ship config and the default script.
    /// </summary>
    public class ConfigManager : MonoBehaviour
    {
        private const string ContentPackFolderName = "ContentPack";
        private const string ScriptingFolderName = "Scripting";
        private const string AddressablesFolderName = "Addressables";
        private const string SelectedShipConfigIdKey = "Selected Ship Config Id";


        /// <summary>
        /// Set in Awake. OnDestroy clears it only when it still points to this object, so
        /// destroying an old instance does not clear a newer one.
        /// </summary>
        public static ConfigManager Instance { get; private set; }

        /// <summary>
        /// Raised to load the scripts of the content pack; answered by the scripting loader with the status of the
        /// default script whose id it is given.
        /// </summary>
        public static event Func<string, UniTask<ConfigLoadStatus>> OnRequestScriptConfigLoad;

        /// <summary>
        /// The root folder of the content pack.
        /// </summary>
        public static string ContentPackPath => Path.Combine(Application.persistentDataPath, ContentPackFolderName);

        public static string SelectedDefaultScriptId =>
            PlayerPrefs.GetString(PlayerPrefsConstants.DefaultScriptIdKey, PlayerPrefsConstants.DefaultScriptFallbackValue);

        public static string CurrentPlatformAddressablesFolderPath =>
            Path.Combine(ContentPackPath, AddressablesFolderName, GetAddressablesPlatformFolderName());

        // The last load, awaited by everyone who asks while it runs.
        private UniTask<(ConfigLoadStatus contentPack, ConfigLoadStatus shipConfig, ConfigLoadStatus defaultScript)>? _lastStatus;

        private void Awake()
        {
            Instance = this;
        }

        // The configuration loads from disk at start (a headless server has no menu that asks for it).
        private void Start()
        {
            GetConfigsStatusAsync().Forget();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public static string GetSelectedShipConfigId()
        {
            return PlayerPrefs.GetString(SelectedShipConfigIdKey, SessionPrefConstants.AssignedShipConfigFallbackValue);
        }

        /// <summary>
        /// Save writes to disk at once, so the selection survives a crash.
        /// </summary>
        public static void SetSelectedShipConfigId(string shipConfigId)
        {
            PlayerPrefs.SetString(SelectedShipConfigIdKey, shipConfigId);
            PlayerPrefs.Save();
        }

        public static void SetSelectedDefaultScriptId(string scriptId)
        {
            PlayerPrefs.SetString(PlayerPrefsConstants.DefaultScriptIdKey, scriptId);
            PlayerPrefs.Save();
        }

        public static void OpenContentPackFolder()
        {
            OpenFolder(ContentPackPath);
        }

        public static void OpenScriptingFolder()
        {
            OpenFolder(Path.Combine(ContentPackPath, ScriptingFolderName));
        }

        /// <summary>
        /// The name Addressables gives the build folder of the platform that runs the game.
        /// </summary>
        public static string GetAddressablesPlatformFolderName()
        {
            // Unlisted platforms fall back to the enum name.
            return Application.platform switch
            {
                RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor => "StandaloneWindows64",
                RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => "StandaloneOSX",
                RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxEditor => "StandaloneLinux64",
                RuntimePlatform.Android => "Android",
                RuntimePlatform.IPhonePlayer => "iOS",
                RuntimePlatform.WebGLPlayer => "WebGL",
                _ => Application.platform.ToString()
            };
        }

        /// <summary>
        /// Loads (once, or again when refresh is set) the content pack manifest, the ship configs and the scripts,
        /// and returns the status of the content pack, of the selected ship config and of the default script.
        /// </summary>
        public UniTask<(ConfigLoadStatus contentPack, ConfigLoadStatus shipConfig, ConfigLoadStatus defaultScript)>
            GetConfigsStatusAsync(bool refresh = false)
        {
            // A refresh starts a new load. Callers already awaiting the previous task still get
            // that task's result.
            if (refresh || !_lastStatus.HasValue)
            {
                // Preserve lets the same UniTask be awaited by several callers; a plain UniTask
                // may be awaited only once.
                _lastStatus = LoadConfigsAsync().Preserve();
            }

            return _lastStatus.Value;
        }

        private static async UniTask<(ConfigLoadStatus contentPack, ConfigLoadStatus shipConfig, ConfigLoadStatus defaultScript)>
            LoadConfigsAsync()
        {
            // The three parts load one after another in this order. A missing manager or loader
            // yields a not-ready status instead of an exception.
            var contentPackStatus = ContentPackManager.Instance != null
                ? await ContentPackManager.Instance.GetContentPackStatus()
                : NotReady("The content pack manager is not available.");

            var shipConfigStatus = ShipConfigManager.Instance != null
                ? await ShipConfigManager.Instance.LoadShipConfigsAsync()
                : NotReady("The ship config manager is not available.");

            // With several subscribers, the event returns only the last subscriber's task.
            var defaultScriptStatus = OnRequestScriptConfigLoad != null
                ? await OnRequestScriptConfigLoad.Invoke(SelectedDefaultScriptId)
                : NotReady("Scripts cannot be loaded: no script loader is available.");

            return (contentPackStatus, shipConfigStatus, defaultScriptStatus);
        }

        /// <summary>
        /// Logs the error as well as recording it, so it appears even when no UI shows the status.
        /// </summary>
        private static ConfigLoadStatus NotReady(string error)
        {
            var status = new ConfigLoadStatus { ready = false };
            status.errors.Add(error);
            Debug.LogError($"[ConfigManager] {error}");
            return status;
        }

        private static void OpenFolder(string path)
        {
            // The folder is created first so it can be opened even before anything has been
            // written to it.
            Directory.CreateDirectory(path);
            Application.OpenURL(new Uri(Path.GetFullPath(path)).AbsoluteUri);
        }
    }
}
