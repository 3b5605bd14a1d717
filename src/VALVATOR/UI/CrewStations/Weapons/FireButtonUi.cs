/*
 * Drives one weapon launcher's fire button. Init stores the launcher id from module settings.
 * Wind-up and cooldown signals that match both the assigned ship and that launcher are copied to
 * the HexHoldButton, which clamps them at zero. When a hold completes, FireWeapon picks the
 * targeted subsystem from the toggles and runs a Weapons.FireWeapon cue for the ship against the
 * sensors' selected object.
 */
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Ship.CrewStations.Weapons;
using VALVATOR.Weapons;
using EditorAttributes;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class FireButtonUi : MonoBehaviour, IWeaponsModuleSettingsConsumer
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private WeaponsSensors weaponsSensors;
        [SerializeField] private Toggle noTargetToggle;
        [SerializeField] private Toggle weaponsToggle;
        [SerializeField] private Toggle shieldsToggle;
        [SerializeField] private Toggle enginesToggle;
        [SerializeField] private HexHoldButton fireButton;
        [SerializeField, ReadOnly] private string launcherId;
        [SerializeField, ReadOnly] private float windUpTime;
        [SerializeField, ReadOnly] private float cooldown;

        public void Init(WeaponsModuleSettings settings)
        {
            launcherId = settings.launcherId;
        }

        private void Awake()
        {
            Signals.Get<FireWeaponWindUpChangedSignal>().AddListener(OnWindUpTimeChanged);
            Signals.Get<FireWeaponCooldownChangedSignal>().AddListener(OnCooldownChanged);
            fireButton.onClick.AddListener(FireWeapon);
        }

        private void OnDestroy()
        {
            Signals.Get<FireWeaponWindUpChangedSignal>().RemoveListener(OnWindUpTimeChanged);
            Signals.Get<FireWeaponCooldownChangedSignal>().RemoveListener(OnCooldownChanged);
            fireButton.onClick.RemoveListener(FireWeapon);
        }

        /// <summary>
        /// Wind-up and cooldown updates are broadcast per ship and launcher, so both ids must match
        /// before the button is changed.
        /// </summary>
        private void OnWindUpTimeChanged(int targetObjectId, string targetLauncherId, float value)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            if (targetLauncherId != launcherId)
                return;

            windUpTime = value;
            fireButton.SetWindUpDuration(windUpTime);
        }

        private void OnCooldownChanged(int targetObjectId, string targetLauncherId, float value)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            if (targetLauncherId != launcherId)
                return;

            cooldown = value;
            fireButton.SetCooldown(cooldown);
        }

        private void FireWeapon()
        {
            WeaponTarget weaponTarget = WeaponTarget.none;
            // Only toggles that are both on and active in the hierarchy count, checked in the
            // order weapons, shields, engines. With shields and engines both on, shields wins; if
            // none qualifies, the target stays none.
            if (weaponsToggle.isOn && weaponsToggle.gameObject.activeInHierarchy)
                weaponTarget = WeaponTarget.weapons;
            else if (shieldsToggle.isOn && shieldsToggle.gameObject.activeInHierarchy)
                weaponTarget = WeaponTarget.shields;
            else if (enginesToggle.isOn && enginesToggle.gameObject.activeInHierarchy)
                weaponTarget = WeaponTarget.engines;

            // targetSystem is sent as the enum's integer value, alongside the selected object's id
            // and this launcher's id.
            Cue.CreateAndExecute("Weapons.FireWeapon", new { targetId = weaponsSensors.SelectedObject.Id, launcherId,
                targetSystem = (int)weaponTarget
            }, assignedShip.Id);
        }
    }
}
