/*
 * Serializable id-and-quantity pair; InventoryItem holds a list of these as its blueprint.
 */
namespace VALVATOR.CoreTypes.Inventory {
	[System.Serializable]
	public class InventoryBlueprintItem {
		public string id;
		public int quantity;
	}
}
