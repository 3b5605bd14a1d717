/*
 * Shows one inventory entry as a name, an icon and a remaining/capacity count, and passes pointer
 * down, drag and up events, together with the entry, on to subscribers. UpdateWipQuantity stores
 * an amount that is subtracted from the entry's quantity. The count is redrawn half a second
 * later, unless PopulateUi runs in the meantime.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.SynthesisLab
{
	public class InventoryListItemUi : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler, IPointerUpHandler
	{
		[SerializeField]
		private TextMeshProUGUI itemName;

		[SerializeField]
		private TextMeshProUGUI quantity;

		[SerializeField]
		private Image icon;

		[SerializeField]
		private Color defaultColor = Color.white;

		[SerializeField]
		private Color notEnoughColor = Color.red;

		[SerializeField]
		private GameObject container;

		private InventorySlotAndItem _item;

		private int _wipQuantity;

		private bool _waitingForNetworkSync;

		public GameObject Container => container;

		public event Action<InventorySlotAndItem, PointerEventData> OnItemPointerDown;

		public event Action<InventorySlotAndItem, PointerEventData> OnItemDrag;

		public event Action<InventorySlotAndItem, PointerEventData> OnItemPointerUp;

		public void PopulateUi(InventorySlotAndItem item)
		{
			// Clearing the flag cancels the redraw of any pending delayed refresh, because
			// PopulateUi redraws the count itself.
			_waitingForNetworkSync = false;
			Container.SetActive(value: true);
			_item = item;
			itemName.SetText(item.item.label.ToUpperInvariant());
			RefreshQuantityDisplay();
			if (item.item.icon != null)
			{
				icon.sprite = item.item.icon;
				icon.enabled = true;
			}
			else
			{
				icon.enabled = false;
			}
		}

		public void UpdateWipQuantity(int wipQuantity)
		{
			_wipQuantity = wipQuantity;
			// Before the first PopulateUi the amount is only stored, and that call then uses it.
			if (_item != null)
			{
				DelayedRefreshQuantityDisplay().Forget();
			}
		}

		private async UniTaskVoid DelayedRefreshQuantityDisplay()
		{
			_waitingForNetworkSync = true;
			await UniTask.Delay(500);
			if (_waitingForNetworkSync)
			{
				RefreshQuantityDisplay();
			}
		}

		private void RefreshQuantityDisplay()
		{
			// For a quantity of 5, an in-progress amount of 2 shows 3 / capacity. An amount of 7
			// clamps to 0 and shows in notEnoughColor.
			int num = Mathf.Max(0, _item.quantity - _wipQuantity);
			quantity.SetText($"{num.ToString()} / {_item.capacity}");
			quantity.color = ((num == 0 || _item.quantity == 0) ? notEnoughColor : defaultColor);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			this.OnItemPointerDown?.Invoke(_item, eventData);
		}

		public void OnDrag(PointerEventData eventData)
		{
			this.OnItemDrag?.Invoke(_item, eventData);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			this.OnItemPointerUp?.Invoke(_item, eventData);
		}
	}
}
