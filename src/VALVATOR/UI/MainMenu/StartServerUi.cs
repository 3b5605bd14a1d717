/*
 * Fills the start-server panel from the configuration system and starts a server from it. Refresh
 * shows a loading panel and fetches fresh content pack, ship and default-script statuses. It then
 * fills the ship and script combo boxes and module toggles and shows either the
 * content-pack-missing or content-pack-found panel. The combo boxes show names and labels, and the
 * two dictionaries map them back to ids so selections can be stored through ConfigManager.
 * Pressing start saves the module toggles, logs the choice and raises OnStartServerTriggered,
 * which MainMenuController handles.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.Scripting;
using EditorAttributes;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.UI.MainMenu
{
    public class StartServerUi : MonoBehaviour
    {
        [SerializeField] private MainMenuController mainMenuController;
        
        [Header("Content Pack Missing")]
        [SerializeField] private GameObject contentPackMissingPanel;
        [SerializeField] private Button settingsButton1;
        
        [Header("Content Pack Found")]
        [SerializeField] private GameObject contentPackFoundPanel;
        [SerializeField] private ButtonPseudoDisabler startServerButton;

        [Header("Ship Status")]
        [SerializeField] private AutoCompleteComboBoxModified shipComboBox;

        [Header("Script Status")]
        [SerializeField] private AutoCompleteComboBoxModified scriptComboBox;

        [Header("Server Modules")]
        [SerializeField] private Toggle viewscreenToggle;
        [SerializeField] private Toggle helmToggle;
        [SerializeField] private Toggle flightDirectorToggle;

        [Header("Misc")]
        [SerializeField] private GameObject loadingPanel;
        [SerializeField] private GameObject contentsPanel;
        
        [Header("Status")]
        [SerializeField] private StartServerStepUi shipStatusUi;
        [SerializeField] private StartServerStepUi scriptStatusUi;

        /// <summary>
        /// Serialized read-only so the latest statuses can be inspected in the editor. Every
        /// refresh overwrites them.
        /// </summary>
        [SerializeField, ReadOnly, Space(10)] private ConfigLoadStatus contentPackStatus;
        [SerializeField, ReadOnly] private ConfigLoadStatus shipConfigStatus;
        [SerializeField, ReadOnly] private ConfigLoadStatus defaultScriptStatus;
        
        public event Action OnStartServerTriggered;

        /// <summary>
        /// Maps display name to ship id. Rebuilt on each ship list fill and read by OnShipSelected.
        /// </summary>
        private readonly Dictionary<string, string> _shipNameToId = new ();
        private readonly Dictionary<string, string> _scriptLabelToId = new ();
        
        private void Awake()
        {
            // Listeners are tied to Awake and OnDestroy, so they stay attached while the object is
            // inactive.
            startServerButton.button.onClick.AddListener(OnStartServerButton);
            settingsButton1.onClick.AddListener(OnSettingsButton);
            shipComboBox.OnItemSelected.AddListener(OnShipSelected);
            scriptComboBox.OnItemSelected.AddListener(OnScriptSelected);
        }
        
        private void OnDestroy()
        {
            startServerButton.button.onClick.RemoveListener(OnStartServerButton);
            settingsButton1.onClick.RemoveListener(OnSettingsButton);
            shipComboBox.OnItemSelected.RemoveListener(OnShipSelected);
            scriptComboBox.OnItemSelected.RemoveListener(OnScriptSelected);
        }

        public void Refresh()
        {
            // The loading panel covers the contents until RefreshAsync finishes.
            loadingPanel.SetActive(true);
            contentsPanel.SetActive(false);
            RefreshAsync().Forget();
        }

        /// <summary>
        /// Awaits all three statuses in one call with refresh set, updates the widgets in order and
        /// then reveals the contents.
        /// </summary>
        private async UniTaskVoid RefreshAsync()
        {
            (contentPackStatus, shipConfigStatus, defaultScriptStatus) =  
                await ConfigManager.Instance.GetConfigsStatusAsync(refresh: true);
            RefreshShipUi(shipConfigStatus);
            RefreshScriptUi(defaultScriptStatus);
            RefreshModules();
            loadingPanel.SetActive(false);
            contentsPanel.SetActive(true);
            // If any one status is not ready, the missing panel shows. For example, a ready
            // content pack and ship with an unready default script still shows it.
            var allReady = contentPackStatus.ready && shipConfigStatus.ready && defaultScriptStatus.ready;
            contentPackMissingPanel.SetActive(!allReady);
            contentPackFoundPanel.SetActive(allReady);
        }

        private void RefreshShipUi(ConfigLoadStatus status)
        {
            PopulateShipComboBox();
            shipStatusUi.SetConfigLoadStatus(status);
        }

        private void RefreshScriptUi(ConfigLoadStatus status)
        {
            // The script list is shown only when the default script status is ready, while the
            // ship list is filled regardless.
            if (status.ready)
            {
                scriptComboBox.gameObject.SetActive(true);
                PopulateScriptComboBox();
            }
            else
            {
                scriptComboBox.gameObject.SetActive(false);
            }

            scriptStatusUi.SetConfigLoadStatus(status);
        }

        private void RefreshModules()
        {
            // Defaults when the keys were never saved: viewscreen on, flight director and hardware
            // helm off.
            viewscreenToggle.isOn = PlayerPrefs.GetInt("Server Module Viewscreen", 1) == 1;
            flightDirectorToggle.isOn = PlayerPrefs.GetInt("Server Module Flight Director", 0) == 1;
            helmToggle.isOn = PlayerPrefs.GetInt("Server Module Hardware Helm", 0) == 1;
        }

        private void OnStartServerButton()
        {
            SaveModuleSelection();
            LogAnalytics();
            OnStartServerTriggered?.Invoke();
        }

        private void PopulateShipComboBox()
        {
            // Cleared first so names from a previous refresh cannot map to stale ids, even when
            // the manager is missing.
            _shipNameToId.Clear();
            var manager = ShipConfigManager.Instance;
            if (manager == null) return;

            var shipIds = manager.GetAllShipIds();
            var displayNames = new List<string>();

            foreach (var id in shipIds)
            {
                var shipConfig = manager.GetShipConfigById(id);
                if (shipConfig == null || string.IsNullOrEmpty(shipConfig.name)) continue;
                // Two ships with the same name both appear in the list, but the name maps to the
                // later id.
                _shipNameToId[shipConfig.name] = id;
                displayNames.Add(shipConfig.name);
            }

            shipComboBox.SetAvailableOptions(displayNames);

            if (displayNames.Count > 0)
            {
                // Preselects the ship with id Example_Ship by finding the position of its display
                // name in the list.
                var defaultShipConfig = ShipConfigManager.Instance.GetShipConfigById("Example_Ship");
                if (defaultShipConfig != null)
                    shipComboBox.SelectItemIndex(displayNames.IndexOf(defaultShipConfig.name));
            }
        }

        private void PopulateScriptComboBox()
        {
            _scriptLabelToId.Clear();
            var scripts = ScriptUtility.Instance?.ScriptCache;

            if (scripts is null || scripts.Count == 0)
            {
                return;
            }

            // Duplicate labels collapse to one entry mapped to the last id seen. The list order
            // follows the dictionary's keys.
            foreach (var (id, script) in scripts)
            {
                if (script is null || string.IsNullOrEmpty(script.label)) continue;
                _scriptLabelToId[script.label] = id;
            }

            var displayNames = new List<string>(_scriptLabelToId.Keys);
            scriptComboBox.SetAvailableOptions(displayNames);

            if (displayNames.Count > 0 && ScriptUtility.Instance != null)
            {
                // Preselects the stored default script id, falling back to Demo when nothing is
                // saved.
                var currentDefault = PlayerPrefs.GetString("Default Script Id", "Demo");
                var scriptToSelect = ScriptUtility.Instance.GetScriptById(currentDefault);
                if (scriptToSelect != null)
                    scriptComboBox.SelectItemIndex(displayNames.IndexOf(scriptToSelect.label));
            }
        }

        private void OnShipSelected(string shipName)
        {
            // Names that did not come from the last fill are ignored.
            if (string.IsNullOrEmpty(shipName)
                || !_shipNameToId.TryGetValue(shipName, out var shipId)) return;
            ConfigManager.SetSelectedShipConfigId(shipId);
        }

        private void OnScriptSelected(string label)
        {
            if (string.IsNullOrEmpty(label)
                || !_scriptLabelToId.TryGetValue(label, out var scriptId)) return;

            ConfigManager.SetSelectedDefaultScriptId(scriptId);
        }
        
        public void OpenContentPackFolder() => ConfigManager.OpenContentPackFolder();

        private void OnSettingsButton() => mainMenuController.OpenContentPackSettings();

        private void SaveModuleSelection()
        {
            // Convert.ToInt32 turns true into 1 and false into 0, matching the == 1 checks in
            // RefreshModules.
            PlayerPrefs.SetInt("Server Module Viewscreen", Convert.ToInt32(viewscreenToggle.isOn));
            PlayerPrefs.SetInt("Server Module Hardware Helm", Convert.ToInt32(helmToggle.isOn));
            PlayerPrefs.SetInt("Server Module Flight Director", Convert.ToInt32(flightDirectorToggle.isOn));
            // Writes the values to storage now rather than waiting for the application to quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Builds one line such as "&lt;ship&gt; - Starting server with modules: Viewscreen, Helm".
        /// It uses None when no toggle is on and Unknown Ship when no ship manager exists.
        /// </summary>
        private void LogAnalytics()
        {
            var enabledModules = new List<string>();
            if (viewscreenToggle.isOn) enabledModules.Add("Viewscreen");
            if (flightDirectorToggle.isOn) enabledModules.Add("Flight Director");
            if (helmToggle.isOn) enabledModules.Add("Helm");
            if (enabledModules.Count == 0) enabledModules.Add("None");

            var selectedShipName = "Unknown Ship";
            if (ShipConfigManager.Instance != null)
            {
                selectedShipName = ShipConfigManager.Instance.GetSelectedShipConfig().name;
            }

            var modulesString = string.Join(", ", enabledModules);
            DataCaptureUtility.Log($"{selectedShipName} - Starting server with modules: {modulesString}");
        }
    }
}
