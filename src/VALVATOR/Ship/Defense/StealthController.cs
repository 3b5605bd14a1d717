/*
 * Toggles stealth for the ship and pays for it with StealthCharge inventory items. While stealth
 * is on and game time runs, a timer counts down; at zero, one charge is removed to refill the
 * timer, or stealth shuts off if no charges remain. Turning stealth on applies the configured
 * detectability to the character and lowers shields through ShieldController, and turning it off
 * restores detectability 1. The inventory signal is subscribed in Awake and removed in OnDestroy.
 * Initialize must run before any toggle, because the toggle reads its values from _settings.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.Audio;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Inventory;
using EditorAttributes;
using VALVATOR.Networking;
using VALVATOR.NPCs;
using VALVATOR.Ship.Inventory;
using VALVATOR.Ship.Systems;
using VALVATOR.Setup;
using VALVATOR.Scripting;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.Ship.Defense
{
    public class StealthController : MonoBehaviour
    {
        // ReSharper disable InconsistentNaming
        [SerializeField] private CoreTypes.IdentifiableObject spawnedObject;
        
        [SerializeField] private ShieldController shieldController;
        [SerializeField] private DefenseState defenseState;
        [SerializeField] private CharacterStateBase characterState;
        [SerializeField] private InventoryState inventoryState;
        
        [SerializeField, ReadOnly] private bool hasStealth;
        [SerializeField, ReadOnly] private bool stealthOn;
        [SerializeField, ReadOnly] private string stealthLabel;
        [SerializeField, ReadOnly] private float stealthDetectability;
        
        private DefenseConfig _settings;
        
        private float _constraintPercent;
        
        [SerializeField, ReadOnly] private float stealthTimer;
        
        private const string StealthChargeItemId = "StealthCharge";
        
        private void Awake()
        {
            Signals.Get<InventoryState.InventorySlotAndItemChangedSignal>().AddListener(OnInventoryChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<InventoryState.InventorySlotAndItemChangedSignal>().RemoveListener(OnInventoryChanged);
        }

        internal void Initialize(DefenseConfig defenseConfig)
        {
            _settings = defenseConfig;

            SetHasStealth(_settings.hasStealth);
            SetStealthLabel(_settings.stealthLabel);
            SetStealthDetectability(_settings.stealthDetectability);

            var stealthCharges = inventoryState.GetQuantityForItemId(StealthChargeItemId);
            
            // Existing charges give a full timer without consuming one. With no charges the timer
            // starts at 0, so enabling stealth triggers a charge check on the next frame where
            // time is running.
            stealthTimer = stealthCharges > 0 ? _settings.stealthSecondsPerCharge : 0;
        }
        
        private void Update()
        {
            if (!TimeState.TimeRunning) return;
            
            if (!stealthOn) return; // No charge usage while off
            
            // The timer drains only while stealth is on, so a partly used charge keeps its
            // remaining seconds across off/on toggles.
            stealthTimer -= Time.deltaTime;

            if (stealthTimer > 0) return;

            OnChargeTimerExpired();
        }

        internal void SetStealthOn(bool value)
        {
            var previousValue = stealthOn;
            
            stealthOn = value;
            defenseState.SetStealthOn(stealthOn);
            
            // Reads the configured value rather than the serialized field. Off always means fully
            // detectable (1).
            var newDetectability = stealthOn ? _settings.stealthDetectability : 1f;
            characterState.SetDetectability(newDetectability);
            
            if (previousValue == value) return;
            
            Cue.CreateAndExecute("Audio.PlaySoundEffect", new { id = stealthOn ? "StealthOn" : "StealthOff" }, spawnedObject.Id);
            Cue.CreateAndExecute("Alerts.RegisterEvent", new { type = stealthOn ? "Good" : "Bad", value = stealthLabel+ " " + (stealthOn ? "Enabled" : "Disabled") }, spawnedObject.Id);
            
            if (value) shieldController.SetShieldsUp(false);
        }
        
        internal void SetHasStealth(bool value)
        {
            hasStealth = value;
            defenseState.SetHasStealth(hasStealth);
            
            // Losing the stealth capability forces any active stealth off, with its sound and
            // alert.
            if (!value && stealthOn) SetStealthOn(false);
        }
        
        internal void SetStealthLabel(string value)
        {
            stealthLabel = value;
            defenseState.SetStealthLabel(stealthLabel);
        }

        internal void SetStealthDetectability(float value)
        {
            // Forwards only to defenseState; SetStealthOn takes the value it applies from
            // _settings.
            defenseState.SetStealthDetectability(value);
        }
        
        private void OnInventoryChanged(int targetObjectId, InventorySlotAndItem value)
        {
            // Acts only when this object's StealthCharge stack empties after the timer has already
            // run out. That case re-enters the expiry path, which rechecks the total count and
            // turns stealth off when none remain.
            if (targetObjectId != spawnedObject.Id) return;
            if (value.item == null) return;
            if (value.item.id != StealthChargeItemId) return;
            if (value.quantity > 0) return;
            if (stealthTimer > 0) return;
            
            OnChargeTimerExpired();
        }
        
        private void OnChargeTimerExpired()
        {
            var stealthCharges = inventoryState.GetQuantityForItemId(StealthChargeItemId);
            
            if (stealthCharges > 0)
            {
                // The timer is reset to a full charge rather than topped up, so any overshoot
                // below zero is discarded.
                stealthTimer = _settings.stealthSecondsPerCharge;

                inventoryState.RemoveItems(StealthChargeItemId, 1);
            }
            else
            {
                SetStealthOn(false);
            }
        }
    }
}
