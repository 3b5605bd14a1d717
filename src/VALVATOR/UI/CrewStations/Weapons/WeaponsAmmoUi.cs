/*
 * Shows the ammo state of one weapon launcher on one ship: the loaded weapon name, the ammo label
 * and a row of indicators. Four global signals each carry a ship id, a launcher id and a value. A
 * handler acts only when both ids match; the launcher id is the one copied from the settings
 * passed to Init. Ammo and max ammo are stored, and the indicators, fire button and out-of-ammo
 * text are redrawn from both. The two label signals only rewrite text.
 */
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Config.CrewStations;
using EditorAttributes;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VALVATOR.CoreTypes;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class WeaponsAmmoUi : MonoBehaviour, IWeaponsModuleSettingsConsumer
    {
        [SerializeField]
        private AssignedShip assignedShip;
        
        /// <summary>
        /// Every handler compares this value with string equality. Before Init runs it holds its
        /// serialized value, so only signals for that launcher are accepted.
        /// </summary>
        [SerializeField]
        [ReadOnly]
        private string launcherId;
        
        [SerializeField]
        [ReadOnly]
        private string loadedWeapon;
        
        [SerializeField]
        [ReadOnly]
        private string ammoLabel;
        
        [SerializeField]
        [ReadOnly]
        private int currentAmmo;
        
        [SerializeField]
        [ReadOnly]
        private int maxAmmo;
        
        [Header("UI References")]
        [SerializeField]
        private TextMeshProUGUI loadedWeaponText;
        
        [SerializeField]
        private TextMeshProUGUI ammoLabelText;
        
        [SerializeField]
        private Graphic[] ammoIndicators;
        
        [SerializeField]
        private Gradient ammoGradient;
        
        [SerializeField]
        private Color emptyAmmoColor;
        
        [SerializeField]
        private TextMeshProUGUI outOfAmmoText;
        
        [SerializeField]
        private GameObject fireButton;

        private void Awake()
        {
            Signals.Get<LoadedWeaponLabelChangedSignal>().AddListener(OnLoadedWeaponChanged);
            Signals.Get<AmmoChangedSignal>().AddListener(OnAmmoChanged);
            Signals.Get<MaxAmmoChangedSignal>().AddListener(OnMaxAmmoChanged);
            Signals.Get<AmmoLabelChangedSignal>().AddListener(OnAmmoLabelChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<LoadedWeaponLabelChangedSignal>().RemoveListener(OnLoadedWeaponChanged);
            Signals.Get<AmmoChangedSignal>().RemoveListener(OnAmmoChanged);
            Signals.Get<MaxAmmoChangedSignal>().RemoveListener(OnMaxAmmoChanged);
            Signals.Get<AmmoLabelChangedSignal>().RemoveListener(OnAmmoLabelChanged);
        }

        /// <summary>
        /// Called through IWeaponsModuleSettingsConsumer. Only the launcher id is taken from the
        /// settings.
        /// </summary>
        public void Init(WeaponsModuleSettings settings)
        {
            launcherId = settings.launcherId;
        }

        /// <summary>
        /// Shows the weapon name in upper case. The stored field keeps the original casing.
        /// </summary>
        private void OnLoadedWeaponChanged(int targetObjectId, string targetLauncherId, string value)
        {
            if (targetObjectId != assignedShip.Id) return;
            if (targetLauncherId != launcherId) return;
            
            loadedWeapon = value;
            loadedWeaponText.text = loadedWeapon.ToUpper();
        }

        /// <summary>
        /// A ship match alone is not enough; the launcher must match too, so several of these
        /// panels on one ship each follow only their own launcher.
        /// </summary>
        private void OnAmmoChanged(int targetObjectId, string targetLauncherId, int value)
        {
            if (targetObjectId != assignedShip.Id) return;
            if (targetLauncherId != launcherId) return;
            
            currentAmmo = value;
            UpdateAmmoIndicators();
        }

        private void OnMaxAmmoChanged(int targetObjectId, string targetLauncherId, int value)
        {
            if (targetObjectId != assignedShip.Id) return;
            if (targetLauncherId != launcherId) return;
            
            maxAmmo = value;
            UpdateAmmoIndicators();
        }

        private void UpdateAmmoIndicators()
        {
            // The fill ratio selects the color shared by all lit indicators. Example: 1 of 4
            // rounds samples the gradient at 0.25. A max of 0 samples at 0 rather than dividing by
            // zero.
            float ammoPercent = maxAmmo > 0 ? (float)currentAmmo / maxAmmo : 0;
            Color ammoColor = ammoGradient.Evaluate(ammoPercent);
            
            for (int i = 0; i < ammoIndicators.Length; i++)
            {
                // With 3 of 6 rounds, indices 0–2 take the gradient color and 3–5 take the empty
                // color. Indices at or above maxAmmo are hidden.
                ammoIndicators[i].color = i < currentAmmo ? ammoColor : emptyAmmoColor;
                ammoIndicators[i].gameObject.SetActive(i < maxAmmo);
            }

            // The fire button is shown only while at least one round remains. The out-of-ammo text
            // is shown only at exactly zero.
            fireButton.SetActive(currentAmmo > 0);
            outOfAmmoText.gameObject.SetActive(currentAmmo == 0);
        }

        private void OnAmmoLabelChanged(int targetObjectId, string targetLauncherId, string value)
        {
            if (targetObjectId != assignedShip.Id) return;
            if (targetLauncherId != launcherId) return;
            
            // The label is stored already in upper case. Example: "missiles" becomes "MISSILES:"
            // for the label and "NO MISSILES" for the out-of-ammo text.
            ammoLabel = value.ToUpper();
            ammoLabelText.text = ammoLabel + ":";
            outOfAmmoText.text = $"NO {ammoLabel}";
        }
    }
}
