/*
 * Serializable slot record whose quantity, capacity and automatic-creation threshold all default
 * to zero.
 */
using UnityEngine;

namespace VALVATOR.CoreTypes.Inventory {
	[System.Serializable]
	public class InventorySlot {
		public string id;
		public int quantity;
		public int capacity;
		public int createAutomaticallyIfLessThan;
	}
}
