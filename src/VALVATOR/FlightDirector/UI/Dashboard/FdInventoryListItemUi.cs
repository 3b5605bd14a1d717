/*
 * One pooled row of the inventory list. Populate binds the row to a slot and a ship and shows it,
 * and Reset unbinds and hides it. Moving the slider sends a SetItemQuantity cue for the bound
 * item.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Inventory;
using VALVATOR.Scripting;
using VALVATOR.UI;
using UnityEngine;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdInventoryListItemUi : MonoBehaviour
    {
        [SerializeField] private SliderEntryWidget sliderEntryWidget;
        
        private InventorySlotAndItem _data;
        private AssignedShip _assignedShip;

        public void Populate(AssignedShip assignedShip, InventorySlotAndItem data)
        {
            _assignedShip = assignedShip;
            _data = data;
            
            // Removing before adding keeps a single subscription when Populate runs again on the
            // same row, which happens on each update to that slot.
            sliderEntryWidget.OnValueChanged -= OnValueChanged;
            sliderEntryWidget.OnValueChanged += OnValueChanged;
            // The slider runs from 0 to the slot capacity and starts at the current quantity,
            // labelled with the item label followed by a colon.
            sliderEntryWidget.Populate($"{data.item.label}:", 0, data.capacity, data.quantity);
            
            gameObject.SetActive(true);
        }

        public void Reset()
        {
            _assignedShip = null;
            _data = null;
            
            gameObject.SetActive(false);
            // Unsubscribing matters because OnValueChanged reads _data and _assignedShip, which
            // are now null.
            sliderEntryWidget.OnValueChanged -= OnValueChanged;
        }

        private void OnValueChanged(float value)
        {
            // The slider value is rounded to a whole quantity; for example, 3.6 is sent as 4.
            Cue.CreateAndExecute("Inventory.SetItemQuantity", new
            {
                id = _data.item.id,
                quantity = Mathf.RoundToInt(value)
            }, _assignedShip.Id);
        }
    }
}
