/*
 * Keeps a tray of character ids for spawning, shown through a fixed pool of tray item widgets. The
 * tray is filled from one of five sources: named presets from the loaded flight director config,
 * favorites saved in PlayerPrefs, JSON files picked from disk, a SpawnTrayChangedSignal aimed at
 * the assigned ship, or the config's default favorites. Awake wires the buttons, right-click
 * events, config-loaded event and signal, and OnConfigLoaded builds the preset menu entries and
 * does the first fill. _spawnTrayItemsInUse and _spawnTrayCharacterIds are kept index-aligned, and
 * each widget sits either in that in-use list or in the free pool. A right-click menu opens at the
 * pointer and Update closes it when a click or touch lands outside it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using SFB;
using Template.Scripts.UI;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using deVoid.Utils;
using AYellowpaper.SerializedCollections;
using EditorAttributes;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSpawnTrayUi : MonoBehaviour
    {
        #region INSPECTOR SETUP
        
        /// <summary>
        /// Only its Id is read, to ignore spawn tray signals meant for other ships.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private FdSensorScreenUi fdSensorScreenUi;
        [SerializeField] private FdConfigLoader fdConfigLoader;
        [SerializeField] private CharacterLoader characterLoader;
        
        [Header("Spawn Tray")]
        [SerializeField] private Button addItemToTrayButton;
        /// <summary>
        /// The fixed widget pool. Its inspector order sets which free widget is used next and where
        /// a removed widget goes back into the pool. Null entries are skipped.
        /// </summary>
        [SerializeField] private List<FdSpawnTrayItemUi> spawnTrayItems;
        
        [Header("Right-Click Menu Setup")]
        [SerializeField] private MultiClickableButton spawnTrayRightClickButton;
        [SerializeField] private RectTransform spawnTrayMenu;
        [SerializeField] private Canvas canvas;
        [SerializeField] private CanvasScaler canvasScaler;
        
        [Header("Right-Click Menu Options")]
        [SerializeField] private SpawnTrayMenuItemUi addCharacterMenuItem;
        [SerializeField] private SpawnTrayMenuItemUi removeCharacterMenuItem;
        [SerializeField] private SpawnTrayMenuItemUi clearTrayMenuItem;
        [SerializeField] private SpawnTrayMenuItemUi loadFavoritesMenuItem;
        [SerializeField] private SpawnTrayMenuItemUi saveFavoritesMenuItem;
        [SerializeField] private SpawnTrayMenuItemUi restoreDefaultsMenuItem;
        [SerializeField] private GameObject menuDivider;
        /// <summary>
        /// Slots for config presets, taken in order by OnConfigLoaded and activated as they are
        /// filled.
        /// </summary>
        [SerializeField] private List<SpawnTrayMenuItemUi> spawnTrayMenuItems;
        
        #endregion INSPECTOR SETUP

        #region MEMBER VARIABLES

        private string _characterIdToSpawn;
        private CharacterConfig _characterConfigToSpawn;
        /// <summary>
        /// Set in Start to the Characters folder under the content pack path. It is the file
        /// picker's start folder when no directory has been remembered.
        /// </summary>
        private string _defaultCharacterFolderPath;
        /// <summary>
        /// Checked by Update, so pointer tests only run after OpenMenu has been called.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// Set when a tray item is right-clicked and read by the Remove entry to find which id to
        /// drop.
        /// </summary>
        private string _rightClickedCharacterId;
        /// <summary>
        /// Next free slot in spawnTrayMenuItems. It advances once per accepted preset.
        /// </summary>
        private int _spawnTrayMenuItemIndex;
        
        /// <summary>
        /// Index i here matches index i in _spawnTrayItemsInUse, so removal by id can find the
        /// matching widget.
        /// </summary>
        private readonly List<string> _spawnTrayCharacterIds = new();
        private readonly List<FdSpawnTrayItemUi> _spawnTrayItemsInUse = new();
        /// <summary>
        /// Free widgets, kept in the same relative order as spawnTrayItems.
        /// </summary>
        private readonly List<FdSpawnTrayItemUi> _availableSpawnTrayItems = new();
        /// <summary>
        /// Preset label to normalized id list. A repeated label overwrites the earlier list.
        /// </summary>
        private readonly Dictionary<string, List<string>> _spawnTrayConfigs = new();

        #endregion MEMBER VARIABLES

        #region UNITY LIFECYCLE SETUP
        
        private void Awake()
        {
            // The tray's add button and the menu's Add entry share one handler that opens the file
            // picker.
            addItemToTrayButton.onClick.AddListener(OnAddItemToTrayButton);
            addCharacterMenuItem.Button.onClick.AddListener(OnAddItemToTrayButton);
            removeCharacterMenuItem.Button.onClick.AddListener(OnRemoveItemFromTrayButton);
            loadFavoritesMenuItem.Button.onClick.AddListener(OnLoadFavoritesButton);
            saveFavoritesMenuItem.Button.onClick.AddListener(OnSaveFavoritesButton);
            restoreDefaultsMenuItem.Button.onClick.AddListener(OnRestoreDefaultsButton);
            clearTrayMenuItem.Button.onClick.AddListener(OnClearButton);
            // ReSharper disable once Unity.UnknownEvent
            spawnTrayRightClickButton.OnRightClick += OnSpawnTrayRightClick;
            fdConfigLoader.OnConfigLoaded += OnConfigLoaded;
            Signals.Get<SpawnTrayChangedSignal>().AddListener(OnSetSpawnTrayCue);

            // The divider stays hidden until at least one preset entry is added.
            menuDivider.SetActive(false);
        }

        private void OnDestroy()
        {
            addItemToTrayButton.onClick.RemoveListener(OnAddItemToTrayButton);
            addCharacterMenuItem.Button.onClick.RemoveListener(OnAddItemToTrayButton);
            removeCharacterMenuItem.Button.onClick.RemoveListener(OnRemoveItemFromTrayButton);
            loadFavoritesMenuItem.Button.onClick.RemoveListener(OnLoadFavoritesButton);
            saveFavoritesMenuItem.Button.onClick.RemoveListener(OnSaveFavoritesButton);
            restoreDefaultsMenuItem.Button.onClick.RemoveListener(OnRestoreDefaultsButton);
            clearTrayMenuItem.Button.onClick.RemoveListener(OnClearButton);
            // ReSharper disable once Unity.UnknownEvent
            spawnTrayRightClickButton.OnRightClick -= OnSpawnTrayRightClick;
            fdConfigLoader.OnConfigLoaded -= OnConfigLoaded;
            
            // Preset entries get anonymous lambdas in OnConfigLoaded, which cannot be removed by
            // reference, so all their listeners are cleared.
            foreach (SpawnTrayMenuItemUi spawnTrayMenuItem in spawnTrayMenuItems)
            {
                spawnTrayMenuItem.Button.onClick.RemoveAllListeners();
            }
            Signals.Get<SpawnTrayChangedSignal>().RemoveListener(OnSetSpawnTrayCue);
        }

        private void Start()
        {
            // Hides every widget and fills the free pool before any tray contents are applied.
            ResetTrayUi();
            _defaultCharacterFolderPath = FileUtilities.NormalizePathSeparators
                (System.IO.Path.Combine(ConfigManager.ContentPackPath, "Characters"));
        }

        private void Update()
        {
            // Pointer checks only matter while the menu is open.
            if (!_isOpen) return;

            // Desktop (mouse) click
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                Vector2 mousePosition = Input.mousePosition;
                // A press inside the menu is left to the menu's own buttons. Any press outside
                // hides the menu.
                if (!IsScreenPointInRect(spawnTrayMenu, mousePosition))
                {
                    CloseMenu();
                }
            }

            // Mobile (touch)
            if (Input.touchCount > 0)
            {
                Touch touch = Input.GetTouch(0);
                // Only a touch in its Began phase counts. Returning here ends just the touch
                // branch, since the mouse check has already run.
                if (touch.phase != TouchPhase.Began) return;
                if (!IsScreenPointInRect(spawnTrayMenu, touch.position))
                {
                    CloseMenu();
                }
            }
        }
        
        #endregion UNITY LIFECYCLE SETUP
        
        #region CUE CALLBACKS

        /// <summary>
        /// Each preset with a non-blank label and a non-null id list takes the next menu slot. Its
        /// click handler closes the menu and fills the tray with that preset's list.
        /// </summary>
        private void OnConfigLoaded()
        {
            foreach (SpawnTrayConfig spawnTrayConfig in fdConfigLoader.FlightDirectorConfig.spawnTrays)
            {
                if (string.IsNullOrWhiteSpace(spawnTrayConfig.label) || spawnTrayConfig.characterIds == null) continue;
                
                _spawnTrayConfigs[spawnTrayConfig.label] = NormalizeCharacterIds(spawnTrayConfig.characterIds);

                SpawnTrayMenuItemUi menuItem = spawnTrayMenuItems[_spawnTrayMenuItemIndex];
                menuItem.SetLabel(spawnTrayConfig.label);
                menuItem.Button.onClick.AddListener(() =>
                {
                    CloseMenu();
                    // The list is looked up by label when the entry is clicked, so it uses
                    // whatever the dictionary holds for that label at that moment.
                    PopulateTray(_spawnTrayConfigs[spawnTrayConfig.label]);
                });
                menuItem.gameObject.SetActive(true);
                _spawnTrayMenuItemIndex++;
                menuDivider.SetActive(true);
            }
            
            // Saved favorites win over the config defaults even when the saved list is empty,
            // which leaves the tray empty.
            if (TryGetSavedTrayCharacterIds(out List<string> savedCharacterIds))
            {
                PopulateTray(savedCharacterIds);
                return;
            }

            PopulateTray(fdConfigLoader.FlightDirectorConfig.defaultSpawnTrayFavorites);
        }

        private void OnClearButton()
        {
            CloseMenu();
            ResetTrayUi();
        }

        /// <summary>
        /// Checks run in this order: tray full (with a warning), blank id, id already present. Only
        /// then does the first free widget get taken. Example: with free widgets at inspector
        /// positions [1,3], adding "x" uses widget 1 and appends "x" to the ids.
        /// </summary>
        private void AddItemToTray(string characterId)
        {
            if (_availableSpawnTrayItems.Count == 0)
            {
                Debug.LogWarning("[FdSensorScreenSpawnUi] Cannot add item to spawn tray: tray is full.");
                return;
            }

            if (string.IsNullOrWhiteSpace(characterId)) return;

            if (_spawnTrayCharacterIds.Contains(characterId)) return;

            FdSpawnTrayItemUi spawnTrayItem = _availableSpawnTrayItems[0];
            _availableSpawnTrayItems.RemoveAt(0);
            _spawnTrayItemsInUse.Add(spawnTrayItem);

            spawnTrayItem.Init(characterId, fdSensorScreenUi, this, characterLoader);
            _spawnTrayCharacterIds.Add(characterId);
            SyncSpawnTrayItemSiblingOrder();
        }

        private void OnRemoveItemFromTrayButton()
        {
            CloseMenu();
            
            if (!_spawnTrayCharacterIds.Contains(_rightClickedCharacterId)) return;

            // The two lists are aligned, so the id's index also finds its widget.
            int indexToRemove = _spawnTrayCharacterIds.IndexOf(_rightClickedCharacterId);
            FdSpawnTrayItemUi spawnTrayItemToRemove = _spawnTrayItemsInUse[indexToRemove];

            _spawnTrayItemsInUse.RemoveAt(indexToRemove);
            _spawnTrayCharacterIds.RemoveAt(indexToRemove);

            // The widget is hidden and reinserted in inspector order, so the next add reuses the
            // lowest-positioned free widget.
            ReturnSpawnTrayItemToAvailablePool(spawnTrayItemToRemove);
            SyncSpawnTrayItemSiblingOrder();
        }

        /// <summary>
        /// Rebuilds the free pool in inspector order and forgets every id, which empties the tray.
        /// </summary>
        private void ResetTrayUi()
        {
            _availableSpawnTrayItems.Clear();
            foreach (FdSpawnTrayItemUi spawnTrayItem in spawnTrayItems)
            {
                if (spawnTrayItem == null) continue;
                spawnTrayItem.Hide();
                _availableSpawnTrayItems.Add(spawnTrayItem);
            }

            _spawnTrayItemsInUse.Clear();
            _spawnTrayCharacterIds.Clear();
        }

        private void OnSetSpawnTrayCue(int targetObjectId, List<string> ids)
        {
            // Signals carry a target object id, and only those matching this ship's Id change the
            // tray.
            if (targetObjectId != assignedShip.Id) return;
            
            PopulateTray(ids);
        }

        private void PopulateTray(IReadOnlyList<string> characterIds)
        {
            // Clears the tray first, so a null list just empties it.
            ResetTrayUi();
            if (characterIds == null) return;

            // Loops over at most as many entries as there are free widgets. Entries that
            // AddItemToTray skips still use up a pass. Example: 5 widgets and ids [a,a,b,c,d,e]
            // run 5 passes and show a,b,c,d.
            int count = Mathf.Min(_availableSpawnTrayItems.Count, characterIds.Count);
            for (int i = 0; i < count; i++)
            {
                // Trust that the caller already provided valid character IDs.
                AddItemToTray(characterIds[i]);
            }
        }

        /// <summary>
        /// Returns a widget to the free pool without touching the in-use lists. The caller removes
        /// it from those first.
        /// </summary>
        private void ReturnSpawnTrayItemToAvailablePool(FdSpawnTrayItemUi spawnTrayItem)
        {
            if (spawnTrayItem == null) return;

            spawnTrayItem.Hide();
            int insertIndex = GetAvailableSpawnTrayItemInsertIndex(spawnTrayItem);
            _availableSpawnTrayItems.Insert(insertIndex, spawnTrayItem);
        }

        /// <summary>
        /// Finds the position before the first free widget that sits later in spawnTrayItems. A
        /// widget not found in spawnTrayItems goes at the end. Example: free widgets at inspector
        /// positions [0,3,4] and returning position 2 gives index 1, so the pool becomes [0,2,3,4].
        /// </summary>
        private int GetAvailableSpawnTrayItemInsertIndex(FdSpawnTrayItemUi spawnTrayItem)
        {
            int restoredIndex = spawnTrayItems.IndexOf(spawnTrayItem);
            if (restoredIndex < 0) return _availableSpawnTrayItems.Count;

            int insertIndex = 0;
            for (; insertIndex < _availableSpawnTrayItems.Count; insertIndex++)
            {
                FdSpawnTrayItemUi availableItem = _availableSpawnTrayItems[insertIndex];
                if (availableItem == null) break;

                if (spawnTrayItems.IndexOf(availableItem) > restoredIndex) break;
            }

            return insertIndex;
        }

        /// <summary>
        /// Gives each in-use widget a sibling index equal to its list position, so the tray shows
        /// ids in the order they were added.
        /// </summary>
        private void SyncSpawnTrayItemSiblingOrder()
        {
            for (int i = 0; i < _spawnTrayItemsInUse.Count; i++)
            {
                FdSpawnTrayItemUi spawnTrayItem = _spawnTrayItemsInUse[i];
                if (spawnTrayItem == null) continue;
                spawnTrayItem.transform.SetSiblingIndex(i);
            }
        }

        /// <summary>
        /// No saved key gives false. A blank saved string gives true with an empty list. Unreadable
        /// JSON logs a warning and gives false. Otherwise the saved ids come back normalized.
        /// </summary>
        private static bool TryGetSavedTrayCharacterIds(out List<string> characterIds)
        {
            characterIds = null;
            if (!PlayerPrefs.HasKey("Spawn Tray Items")) return false;

            string savedTrayData = PlayerPrefs.GetString("Spawn Tray Items", string.Empty);
            if (string.IsNullOrWhiteSpace(savedTrayData))
            {
                characterIds = new List<string>();
                return true;
            }

            if (!JsonHelper.TryDeserializeObject<List<string>>(savedTrayData, out List<string> savedCharacterIds) ||
                savedCharacterIds == null)
            {
                Debug.LogWarning("[FdSensorScreenSpawnUi] Failed to read saved spawn tray data. Falling back to config defaults.");
                return false;
            }

            characterIds = NormalizeCharacterIds(savedCharacterIds);
            return true;
        }

        /// <summary>
        /// Drops blank ids and later repeats, using case-sensitive ordinal comparison, and keeps
        /// first-seen order. Example: ["a"," ","A","a"] becomes ["a","A"]. A null input yields an
        /// empty list.
        /// </summary>
        private static List<string> NormalizeCharacterIds(IEnumerable<string> characterIds)
        {
            List<string> normalizedCharacterIds = new();
            if (characterIds == null) return normalizedCharacterIds;

            HashSet<string> seenCharacterIds = new(StringComparer.Ordinal);
            foreach (string character in characterIds)
            {
                if (string.IsNullOrWhiteSpace(character)) continue;
                if (!seenCharacterIds.Add(character)) continue;

                normalizedCharacterIds.Add(character);
            }

            return normalizedCharacterIds;
        }

        #endregion CUE CALLBACKS
        
        #region UI CALLBACKS

        /// <summary>
        /// Opens a multi-select JSON picker. The chosen paths go to ReadCharacters, which runs
        /// without being awaited.
        /// </summary>
        private void OnAddItemToTrayButton()
        {
            CloseMenu();
            // Default to the last path written to, or the default
            string path = PlayerPrefs.GetString("Last Good Character Directory", _defaultCharacterFolderPath);

            StandaloneFileBrowser.OpenFilePanelAsync(
                "Add Characters to the Spawn Tray",
                path,
                "json", 
                true,
                paths => ReadCharacters(paths).Forget());
        }

        /// <summary>
        /// A file is added only if it can be read, it parses as a CharacterConfig, and
        /// characterLoader knows its id. Any other file logs an error and is skipped. An empty
        /// selection does nothing.
        /// </summary>
        private async UniTaskVoid ReadCharacters(string[] paths)
        {
            if (paths.Length == 0) return;
            
            string lastGoodDirectory = string.Empty;
            
            foreach (string path in paths)
            {
                string content = null;

                if (await FileUtilities.TryReadFromFileAsync(path, c => content = c, null)
                    && JsonHelper.TryDeserializeObject<CharacterConfig>(content, out CharacterConfig characterConfig)
                    && characterLoader.GetCharacterConfigForId(characterConfig.id) != null)
                {
                    AddItemToTray(characterConfig.id);
                    // This ends up as the directory of the last accepted file, which becomes the
                    // picker's next start folder.
                    lastGoodDirectory = System.IO.Path.GetDirectoryName(path);
                }
                else
                {
                    Debug.LogError($"[FdSensorScreenSpawnUi] Failed to read character config from {path}.");
                }
            }

            // Make the last good directory the new good directory
            if (!string.IsNullOrWhiteSpace(lastGoodDirectory))
                PlayerPrefs.SetString("Last Good Character Directory", lastGoodDirectory);
        }

        /// <summary>
        /// Editor context-menu action. It forgets the remembered directory so the picker starts in
        /// the default folder again.
        /// </summary>
        [ContextMenu("Delete Saved Directory")]
        private void DeleteSavedDirectory()
        {
            PlayerPrefs.DeleteKey("Last Good Character Directory");
        }

        /// <summary>
        /// Refills the tray from the normalized current ids before serializing, so widgets are
        /// re-packed in pool order even when serialization then fails.
        /// </summary>
        private void OnSaveFavoritesButton()
        {
            CloseMenu();

            List<string> savedTrayConfig = NormalizeCharacterIds(_spawnTrayCharacterIds);
            PopulateTray(savedTrayConfig);

            if (!JsonHelper.TrySerializeObject(savedTrayConfig, out string savedTrayData) || string.IsNullOrWhiteSpace(savedTrayData))
            {
                Debug.LogError("[FdSensorScreenSpawnUi] Failed to serialize spawn tray character IDs.");
                return;
            }

            PlayerPrefs.SetString("Spawn Tray Items", savedTrayData);
            // Writes the favorites to disk right away instead of waiting for PlayerPrefs to save
            // on its own.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Unlike the startup path, blank saved data falls back to the config defaults here. The
        /// saved list is not normalized, but AddItemToTray still skips blanks and repeats.
        /// </summary>
        private void OnLoadFavoritesButton()
        {
            CloseMenu();

            string savedTrayData = PlayerPrefs.GetString("Spawn Tray Items", string.Empty);
            if (!string.IsNullOrWhiteSpace(savedTrayData)
                && JsonHelper.TryDeserializeObject<List<string>>(savedTrayData, out List<string> savedCharacterIds)
                && savedCharacterIds != null)
            {
                PopulateTray(savedCharacterIds);
                return;
            }

            PopulateTray(fdConfigLoader.FlightDirectorConfig.defaultSpawnTrayFavorites);
        }

        private void OnRestoreDefaultsButton()
        {
            CloseMenu();
            // Deleting the key also makes the next config load use the defaults instead of saved
            // favorites.
            PlayerPrefs.DeleteKey("Spawn Tray Items");
            PlayerPrefs.Save();
            PopulateTray(fdConfigLoader.FlightDirectorConfig.defaultSpawnTrayFavorites);
        }

        private void OnSpawnTrayRightClick()
        {
            OpenMenu(trayItemRightClicked: false);
        }

        /// <summary>
        /// Public entry for reporting a right-clicked tray item. The stored id is what the Remove
        /// entry acts on.
        /// </summary>
        public void OnSpawnTrayItemRightClicked(string characterId)
        {
            _rightClickedCharacterId = characterId;
            OpenMenu(trayItemRightClicked: true);
        }

        #endregion UI CALLBACKS

        #region INTERNAL CALLS
        
        private void OpenMenu(bool trayItemRightClicked)
        {
            // The Remove entry appears only when a tray item, not the empty tray, was
            // right-clicked.
            removeCharacterMenuItem.gameObject.SetActive(trayItemRightClicked);
            _isOpen = true;
            spawnTrayMenu.gameObject.SetActive(true);
            // Converts screen pixels to canvas reference units by averaging the width and height
            // ratios. Example: reference 1920x1080 on a 3840x2160 screen gives 0.5, so a pointer
            // at (2000,1000) places the menu at (1000,500).
            float widthConvert = canvasScaler.referenceResolution.x / Screen.width;
            float heightConvert = canvasScaler.referenceResolution.y / Screen.height;
            float answer = (widthConvert + heightConvert) * 0.5f;
            
            spawnTrayMenu.anchoredPosition = Input.mousePosition * answer;
        }

        /// <summary>
        /// Only hides the menu object.
        /// </summary>
        private void CloseMenu()
        {
            spawnTrayMenu.gameObject.SetActive(false);
        }

        private bool IsScreenPointInRect(RectTransform rt, Vector2 screenPoint)
        {
            // A missing rect counts as outside, so a click in Update would close the menu.
            if (rt == null) return false;
            // If your UI uses a camera (canvas.worldCamera), pass that. For Screen Space Overlay canvases pass null.
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, cam);
        }

        #endregion INTERNAL CALLS
    }
}
