/*
 * Saved inventory as a serializable dictionary that maps a string key to each
 * InventorySlotAndItem.
 */
using System;
using AYellowpaper.SerializedCollections;
using VALVATOR.CoreTypes.Inventory;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class InventorySaveData {
        public SerializedDictionary<string, InventorySlotAndItem> inventory = new();
    }
}
