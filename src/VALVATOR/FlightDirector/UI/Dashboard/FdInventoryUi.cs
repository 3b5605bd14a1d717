/*
 * Keeps a fixed pool of inventory rows in step with the assigned ship's inventory and provides
 * controls to add and remove slots. Rows start in the available list. An
 * InventorySlotAndItemChanged signal for a new slot id moves a row into the active dictionary
 * under that id, and a slot-removed signal moves it back. When the ship Id is set, every active
 * row is returned and a RefreshHookSignal is dispatched for the new Id. The add and remove buttons
 * only send cues; rows change only in the signal handlers.
 */
using System.Collections.Generic;
using System.IO;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Inventory;
using VALVATOR.CoreTypes.Messaging;
using static VALVATOR.Ship.Inventory.InventoryState;
using VALVATOR.Scripting;
using SFB;
using TMPro;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Object = UnityEngine.Object;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdInventoryUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        /// <summary>
        /// A fixed set of rows. Once every row is active, further slots are still added to the
        /// remove combo box but get no row.
        /// </summary>
        [SerializeField] private List<FdInventoryListItemUi> listItems;

        [Header("Adding Slots")] 
        [SerializeField] private TMP_InputField addIdInputField;
        [SerializeField] private TMP_InputField addQuantityInputField;
        [SerializeField] private TMP_InputField addCapacityInputField;
        [SerializeField] private TMP_InputField autoCreateThresholdInputField;
        [SerializeField] private Button browseButton;
        [SerializeField] private Button addButton;
        
        [Header("Removing Slots")] 
        [SerializeField] private AutoCompleteComboBoxModified removeSlotComboBox;
        [SerializeField] private Button removeButton;
        
        /// <summary>
        /// Rows that are hidden and free for reuse; the first entry is taken when a new slot
        /// appears.
        /// </summary>
        private readonly List<FdInventoryListItemUi> _availableUiElements = new();
        /// <summary>
        /// Rows currently showing a slot, keyed by slot id.
        /// </summary>
        private readonly Dictionary<string, FdInventoryListItemUi> _activeUiElements = new();

        private void Awake()
        {
            foreach (FdInventoryListItemUi listItem in listItems)
            {
                // Each row is hidden and unbound before it enters the pool.
                listItem.Reset();
                _availableUiElements.Add(listItem);
            }
            
            browseButton.onClick.AddListener(OnBrowseButton);
            addButton.onClick.AddListener(OnAddButton);
            removeButton.onClick.AddListener(OnRemoveButton);
            
            // Subscribe to ship inventory changes.
            Signals.Get<InventorySlotAndItemChangedSignal>().AddListener(OnInventorySlotAndItemChanged);
            Signals.Get<InventorySlotRemovedSignal>().AddListener(OnInventorySlotRemoved);
            // The ship Id can be set after Awake, so each new Id triggers a full rebuild.
            assignedShip.OnIdSet += OnShipIdSet;
        }

        private void OnDestroy()
        {
            browseButton.onClick.RemoveListener(OnBrowseButton);
            addButton.onClick.RemoveListener(OnAddButton);
            removeButton.onClick.RemoveListener(OnRemoveButton);
            
            Signals.Get<InventorySlotAndItemChangedSignal>().RemoveListener(OnInventorySlotAndItemChanged);
            Signals.Get<InventorySlotRemovedSignal>().RemoveListener(OnInventorySlotRemoved);
            assignedShip.OnIdSet -= OnShipIdSet;
        }

        private void Start()
        {
            // An Id of -1 means no ship is assigned; this covers an Id set before the OnIdSet
            // subscription existed.
            if (assignedShip.Id != -1)
            {
                // Already has an Id set.
                RefreshUi();
            }
        }

        private void OnShipIdSet(int newId)
        {
            RefreshUi();
        }

        private void RefreshUi()
        {
            // Clear out
            foreach (FdInventoryListItemUi listItem in _activeUiElements.Values)
            {
                // Rows go back to the pool inside the loop, and the dictionary is cleared only
                // afterwards, because changing it during enumeration would throw.
                listItem.Reset();
                _availableUiElements.Add(listItem);
            }
           
            _activeUiElements.Clear();
            removeSlotComboBox.ResetItems();
            removeSlotComboBox.SetValueWithoutNotify(string.Empty);
            
            // Ask for a refresh
            if (assignedShip.Id != -1)
            {
                // Dispatched only when a ship is assigned; the change signals that arrive for this
                // Id repopulate the rows and the combo box.
                Signals.Get<RefreshHookSignal>().Dispatch(assignedShip.Id);
            }
        }
        
        private void OnInventorySlotAndItemChanged(int targetObjectId, InventorySlotAndItem value)
        {
            if (assignedShip.Id != targetObjectId) return;
            
            FdInventoryListItemUi? listItem  = null;
            
            // A known slot id reuses its existing row and only repopulates it.
            if (_activeUiElements.TryGetValue(value.id, out FdInventoryListItemUi active))
            {
                // The slot already exists.  We don't need to instantiate a new UI element.
                listItem = active;
            }
            else
            {
                // The slot doesn't already exist.  We'll instantiate a new UI element.
                if (_availableUiElements.Count > 0)
                {
                    listItem = _availableUiElements[0];
                    _availableUiElements.RemoveAt(0);
                    _activeUiElements.Add(value.id, listItem);
                }

                // The id is added to the combo box only the first time it appears, and it is added
                // even when no free row was left.
                removeSlotComboBox.AddItem(value.id);
            }

            if (listItem == null) return;
            // A new slot whose item is null still takes a row, but the row stays hidden until a
            // later change carries the item.
            if (value.item == null) return;

            listItem.Populate(assignedShip, value);
        }
        
        private void OnInventorySlotRemoved(int targetObjectId, string itemId)
        {
            if (assignedShip.Id != targetObjectId) return;
            // Ids without an active row, including slots that never got one from the pool, return
            // here, so their combo box entry is left in place.
            if(!_activeUiElements.TryGetValue(itemId, out FdInventoryListItemUi? listItem)) return;
            
            listItem.Reset();
            _activeUiElements.Remove(itemId);
            _availableUiElements.Add(listItem);
            
            removeSlotComboBox.RemoveItem(itemId);
        }

        private void OnBrowseButton()
        {
            string startingPath = Path.Combine(ConfigManager.ContentPackPath, "Inventory");
            // The panel opens asynchronously for a single .json file, starting in the content
            // pack's Inventory folder, and calls ProcessPaths with the selection.
            StandaloneFileBrowser.OpenFilePanelAsync("Open File", startingPath, "json", false, ProcessPaths);
        }

        private void ProcessPaths(string[] inputPaths)
        {
            // Cancelling the dialog gives an empty array, and then nothing changes.
            if (inputPaths.Length == 0) return;
            
            string path = inputPaths[0];
            
            if (!FileUtilities.TryReadFromFile(path, out string fileContent))
            {
                Debug.LogError($"[FdInventoryUi] Failed to read inventory data from file: {path}.");
                return;
            }
            
            if (!JsonHelper.TryDeserializeObject(fileContent, out InventoryItem item))
            {
                Debug.LogError($"[FdInventoryUi] Failed to parse inventory data from file: {path}.");
                return;
            }
            
            // Only the item id from the file is used; it fills the id field, and quantity and
            // capacity are left as they are.
            addIdInputField.SetTextWithoutNotify(item.id);
        }

        private void OnAddButton()
        {
            string id = addIdInputField.text;
            
            // Each numeric field that fails to parse falls back to a default, and the default is
            // written back into the field so the user can see the value that was sent.
            if(!int.TryParse(addQuantityInputField.text, out int quantity))
            {
                Debug.LogWarning($"[FdInventoryUi] Failed to parse quantity input field text to int.  Using 0 instead.");
                addQuantityInputField.text = "0";
                quantity = 0;
            }

            if (!int.TryParse(addCapacityInputField.text, out int capacity))
            {
                Debug.LogWarning($"[FdInventoryUi] Failed to parse capacity input field text to int.  Using 1 instead.");
                addCapacityInputField.text = "1";
                capacity = 1;
            }

            if (!int.TryParse(autoCreateThresholdInputField.text, out int autoCreateThreshold))
            {
                Debug.LogWarning($"[FdInventoryUi] Failed to parse auto-crate threshold input field text to int.  Using 0 instead.");
                autoCreateThresholdInputField.text = "0";
                autoCreateThreshold = 0;
            }

            // Clamps quantity to capacity; for example, quantity 10 with capacity 4 sends 4 and
            // shows "4" in the field.
            if (quantity > capacity)
            {
                quantity = capacity;
                addQuantityInputField.text = capacity.ToString();
            }
            
            Cue.CreateAndExecute("Inventory.AddSlot", new
            {
                id,
                quantity,
                capacity,
                createAutomaticallyIfLessThan = autoCreateThreshold
            }, assignedShip.Id);

            // All fields are cleared once the cue is sent, so the next add starts empty.
            addIdInputField.text = string.Empty;
            addQuantityInputField.text = string.Empty;
            addCapacityInputField.text = string.Empty;
            autoCreateThresholdInputField.text = string.Empty;
        }

        private void OnRemoveButton()
        {
            // Sends whatever text the combo box holds, whether it was picked from the list or
            // typed in.
            Cue.CreateAndExecute("Inventory.RemoveSlot", new
            {
                id = removeSlotComboBox.Text
            }, assignedShip.Id);

            removeSlotComboBox.SetValueWithoutNotify(string.Empty);
        }
    }
}
