/*
 * Defense-station stealth panel built on StealthUiBase. It mirrors the stealth state onto a flip
 * switch and tracks stealth charges from inventory-change signals. Only signals for the assigned
 * ship whose item id is StealthCharge are used. Their quantity and capacity are drawn as a row of
 * indicators, coloured by a gradient sampled at the fill fraction. Two containers are toggled by
 * whether any charges remain.
 */
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes.Inventory;
using static VALVATOR.Ship.Inventory.InventoryState;
using VALVATOR.UI.Shared;
using EditorAttributes;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Defense
{
    public class StealthUi : StealthUiBase, IDefenseModuleSettingsConsumer
    {
        [SerializeField] private FlipSwitch stealthSwitch;
        [SerializeField] private Graphic[] chargesIndicators;
        [SerializeField] private Gradient chargesGradient;
        [SerializeField] private Color emptyChargeColor;
        [SerializeField] private GameObject canStealthContainer;
        [SerializeField] private GameObject outOfChangesContainer;
        /// <summary>
        /// Read-only in the inspector; set only from inventory signals.
        /// </summary>
        [SerializeField][ReadOnly] private int currentCharges;
        [SerializeField][ReadOnly] private int maxCharges;

        /// <summary>
        /// Inventory item id that identifies stealth charges.
        /// </summary>
        private const string StealthChargeItemId = "StealthCharge";

        protected override void Awake()
        {
            base.Awake();

            stealthSwitch.OnSwitched += OnStealthSwitch;

            Signals.Get<InventorySlotAndItemChangedSignal>().AddListener(OnInventoryChanged);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            stealthSwitch.OnSwitched -= OnStealthSwitch;

            Signals.Get<InventorySlotAndItemChangedSignal>().RemoveListener(OnInventoryChanged);
        }

        public void Init(DefenseModuleSettings settings)
        {
        }

        protected override void SetStealth(bool newState)
        {
            base.SetStealth(newState);

            stealthSwitch.SetState(newState, true, false);
        }

        private void OnInventoryChanged(int targetObjectId, InventorySlotAndItem value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // A null value, or a slot with no item, is skipped before its id is read.
            if (value?.item == null)
            {
                return;
            }

            if (value.item.id != StealthChargeItemId)
            {
                return;
            }

            currentCharges = value.quantity;
            maxCharges = value.capacity;

            UpdateChargeIndicators();
        }

        private void UpdateChargeIndicators()
        {
            // The gradient is sampled at quantity over capacity. Example: 2 of 4 samples it at
            // 0.5.
            Color chargeColor = chargesGradient.Evaluate((float)currentCharges / maxCharges);

            for (int i = 0; i < chargesIndicators.Length; i++)
            {
                // Example: 2 charges, capacity 4, 6 indicators: indexes 0–1 get the charge colour,
                // 2–3 the empty colour, and 4–5 are hidden.
                chargesIndicators[i].color = i < currentCharges ? chargeColor : emptyChargeColor;
                chargesIndicators[i].gameObject.SetActive(i < maxCharges);
            }

            // Zero charges shows only the out-of container; a positive count shows only the
            // can-stealth one.
            canStealthContainer.SetActive(currentCharges > 0);
            outOfChangesContainer.SetActive(currentCharges == 0);
        }
    }
}
