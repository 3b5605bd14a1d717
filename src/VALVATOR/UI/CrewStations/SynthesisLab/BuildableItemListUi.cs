/*
 * Shows a buildable item's name, icon and quantity/capacity, and wraps a Toggle. Each toggle
 * change is raised again through OnValueChanged together with the item last passed to PopulateUi.
 * Turning the toggle on also dispatches a tab-change sound signal, and Select turns it on from
 * code.
 */
using System;
using VALVATOR.Audio;
using VALVATOR.CoreTypes.Inventory;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.SynthesisLab
{
	public class BuildableItemListUi : MonoBehaviour
	{
		[SerializeField]
		private TextMeshProUGUI itemName;

		[SerializeField]
		private TextMeshProUGUI quantity;

		[SerializeField]
		private Image icon;

		[SerializeField]
		private Toggle toggle;

		[SerializeField]
		private string noQuantityColor = "#FF0000";

		private InventorySlotAndItem _item;

		private float _lastEnabledTime;

		private float _skipAutomaticSelectionSoundTime = 0.5f;

		public event Action<bool, InventorySlotAndItem> OnValueChanged;

		private void Awake()
		{
			if (toggle != null)
			{
				toggle.onValueChanged.AddListener(OnToggleValueChanged);
			}
		}

		private void OnEnable()
		{
			_lastEnabledTime = Time.time;
		}

		private void OnDestroy()
		{
			if (toggle != null)
			{
				toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
			}
		}

		public void PopulateUi(InventorySlotAndItem item)
		{
			_item = item;
			itemName.SetText(item.item.label.ToUpperInvariant());
			quantity.SetText(GetQuantityTextForItem(item));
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

		public void Select()
		{
			toggle.isOn = true;
		}

		private void OnToggleValueChanged(bool value)
		{
			this.OnValueChanged?.Invoke(value, _item);
			// Turning the toggle on within half a second of the object being enabled, for example
			// through Select as the list appears, plays no sound, but the event is still raised.
			if (value && Time.time - _lastEnabledTime > _skipAutomaticSelectionSoundTime)
			{
				Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.TabChange);
			}
		}

		private string GetQuantityTextForItem(InventorySlotAndItem item)
		{
			string text = item.quantity.ToString();
			// A zero quantity is wrapped in color tags, giving "<color=#FF0000>0</color> / 4" with
			// the default color and a capacity of 4.
			if (item.quantity == 0)
			{
				text = "<color=" + noQuantityColor + ">" + item.quantity.ToString() + "</color>";
			}
			return text + " / " + item.capacity.ToString();
		}
	}
}
