/*
 * Mirrors one ship's tractor beam ammo in a row of indicator graphics. Two global signals push the
 * current and maximum counts. Each handler ignores events for any other ship id, stores its value,
 * and redraws the indicators, fire button and out-of-ammo text from both stored counts. Listeners
 * are added in Awake and removed in OnDestroy, so they last exactly as long as the component.
 */
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VALVATOR.CoreTypes;

namespace VALVATOR.UI.CrewStations.TractorBeam
{
    public class TractorBeamAmmoUi : MonoBehaviour
    {
        [SerializeField]
        private AssignedShip assignedShip;
        
        [SerializeField]
        [ReadOnly]
        private int currentAmmo;
        
        [SerializeField]
        [ReadOnly]
        private int maxAmmo;
        
        [Header("UI References")]        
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
            Signals.Get<TractorBeamAmmoChangedSignal>().AddListener(OnAmmoChanged);
            Signals.Get<TractorBeamMaxAmmoChangedSignal>().AddListener(OnMaxAmmoChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<TractorBeamAmmoChangedSignal>().RemoveListener(OnAmmoChanged);
            Signals.Get<TractorBeamMaxAmmoChangedSignal>().RemoveListener(OnMaxAmmoChanged);
        }

        /// <summary>
        /// The two counts can arrive in either order, so each redraw uses whatever the other count
        /// last held. Until a max update arrives, maxAmmo stays at its serialized value, so the
        /// indicators may be hidden.
        /// </summary>
        private void OnAmmoChanged(int targetObjectId, int value)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            currentAmmo = value;
            UpdateAmmoIndicators();
        }

        private void OnMaxAmmoChanged(int targetObjectId, int value)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            maxAmmo = value;
            UpdateAmmoIndicators();
        }

        private void UpdateAmmoIndicators()
        {
            // The check on max avoids dividing by zero; with a max of 0 the gradient is sampled at
            // 0. Example: 3 of 4 rounds samples the gradient at 0.75.
            float ammoPercent = maxAmmo > 0 ? (float)currentAmmo / maxAmmo : 0;
            Color ammoColor = ammoGradient.Evaluate(ammoPercent);
            
            for (int i = 0; i < ammoIndicators.Length; i++)
            {
                // Indicator i takes the gradient color when i < currentAmmo and is shown when i <
                // maxAmmo. Example: with 2 of 5, indices 0–1 are colored, 2–4 are empty-colored,
                // and any from 5 up are hidden. Counts beyond the array length have no indicator.
                ammoIndicators[i].color = i < currentAmmo ? ammoColor : emptyAmmoColor;
                ammoIndicators[i].gameObject.SetActive(i < maxAmmo);
            }

            // A negative count hides both the fire button and the out-of-ammo text, because it is
            // neither above zero nor equal to zero.
            fireButton.SetActive(currentAmmo > 0);
            outOfAmmoText.gameObject.SetActive(currentAmmo == 0);
        }
    }
}
