/*
 * Loads ship configs from the content pack's Ships folder into a dictionary keyed by file name and
 * answers lookups from it. ConfigManager awaits LoadShipConfigsAsync during its load. The method
 * fills a new dictionary and swaps it in at the end, so lookups made while it awaits see the
 * previous set. The selected ship's id comes from ConfigManager's stored preference, and whether
 * that ship loaded decides if the load counts as ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config.CrewStations;
using EditorAttributes;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Config
{
    /// <summary>
    /// Reads the ship configs of the content pack (Ships/*.json; a ship's id is its file name) and hands them out.
    /// </summary>
    public class ShipConfigManager : MonoBehaviour
    {
        private const string ShipsSubdirectory = "Ships";

        public static ShipConfigManager Instance { get; private set; }

        /// <summary>
        /// Replaced whole by each load rather than edited in place; shown read-only in the
        /// Inspector.
        /// </summary>
        [SerializeField, ReadOnly] private SerializedDictionary<string, ShipConfig> shipConfigs = new();
        /// <summary>
        /// The last status LoadShipConfigsAsync returned, kept for viewing in the Inspector.
        /// </summary>
        [SerializeField, ReadOnly] private ConfigLoadStatus shipConfigStatus = new();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Ids come back sorted ignoring case, e.g. "alpha", "Bravo", "charlie", in a new list.
        /// </summary>
        public List<string> GetAllShipIds()
        {
            return shipConfigs.Keys.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public ShipConfig GetShipConfigById(string id)
        {
            // A null or empty id returns null before the dictionary lookup, which would throw on a
            // null key.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            return shipConfigs.GetValueOrDefault(id);
        }

        public ShipConfig GetSelectedShipConfig()
        {
            return GetShipConfigById(ConfigManager.GetSelectedShipConfigId());
        }

        /// <summary>
        /// Reads every ship config of the content pack, validates it, and returns the status of the selected one.
        /// </summary>
        public async UniTask<ConfigLoadStatus> LoadShipConfigsAsync()
        {
            var status = new ConfigLoadStatus();
            var loaded = new SerializedDictionary<string, ShipConfig>();
            var shipsFolder = Path.Combine(ConfigManager.ContentPackPath, ShipsSubdirectory);

            if (!Directory.Exists(shipsFolder))
            {
                status.errors.Add($"Ship config folder not found at '{shipsFolder}'.");
            }
            else
            {
                // Only top-level .json files load, and they are sorted ignoring case so they load,
                // and report errors, in a fixed order.
                var files = Directory.GetFiles(shipsFolder, "*.json", SearchOption.TopDirectoryOnly);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                {
                    var id = Path.GetFileNameWithoutExtension(file);
                    string content = null;

                    // An unreadable file is recorded and skipped; the remaining files still load.
                    if (!await FileUtilities.TryReadFromFileAsync(file, c => content = c))
                    {
                        status.errors.Add($"Ship config '{id}' could not be read.");
                        continue;
                    }

                    // The converter keeps each module's nested settings object as text in its
                    // CrewStationModuleConfig.
                    if (!JsonHelper.TryDeserializeObject(content, out ShipConfig shipConfig,
                            new CrewStationModuleConfigJsonConverter()))
                    {
                        status.errors.Add($"Ship config '{id}' is not valid JSON.");
                        continue;
                    }

                    shipConfig.Validate();
                    loaded[id] = shipConfig;
                }
            }

            // Swapped in even when the folder is missing or every file failed, which leaves no
            // configs.
            shipConfigs = loaded;

            var selectedId = ConfigManager.GetSelectedShipConfigId();
            var selected = GetShipConfigById(selectedId);
            // Readiness depends only on the selected ship: with three files, one of them broken,
            // and a valid selected ship, the status is ready yet still lists one error.
            if (selected != null)
            {
                status.ready = true;
                status.uiString = selected.name;
            }
            else
            {
                // A missing or broken selected ship goes first: it is the error that the UI shows.
                status.errors.Insert(0, $"Ship config ({selectedId}) not found.");
            }

            foreach (var error in status.errors)
            {
                Debug.LogError($"[ShipConfigManager] {error}");
            }

            shipConfigStatus = status;
            return status;
        }
    }
}
