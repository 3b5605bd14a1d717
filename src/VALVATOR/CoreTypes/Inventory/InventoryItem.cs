/*
 * Serializable item definition holding display data and a blueprint list of id-quantity entries,
 * initialised empty rather than null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.CoreTypes.Inventory {
	[System.Serializable]
	public class InventoryItem {
		public string id;
		public string label;
		public string iconPath;
		public Sprite icon;
		public List<InventoryBlueprintItem> blueprint = new List<InventoryBlueprintItem>();
	}
}
