/*
 * Serializable slot combined with its item definition; unlike InventorySlot, capacity defaults to
 * one rather than zero.
 */
using UnityEngine;

namespace VALVATOR.CoreTypes.Inventory {
	[System.Serializable]
	public class InventorySlotAndItem {
		public string id;
		public int quantity;
		public int createAutomaticallyIfLessThan;
		public int capacity = 1;

		public InventoryItem item;
	}
}
