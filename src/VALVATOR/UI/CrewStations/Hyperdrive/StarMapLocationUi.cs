/*
 * One location marker on the star map. Populate writes the name, position and ring state and turns
 * the marker on; Hide turns it off. The toggle is set from the current location id, while the
 * rings follow the selected id. Only a toggle turning on plays the toggle sound and raises
 * OnLocationSelected with the location stored by the last Populate.
 */
using System;
using System.Globalization;
using VALVATOR.Audio;
using VALVATOR.CoreTypes.Universe;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Template.UI;

namespace VALVATOR.UI.CrewStations.Hyperdrive
{
    public class StarMapLocationUi : MonoBehaviour
    {
        public event Action<Location> OnLocationSelected;

        [SerializeField] private Toggle toggle;
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private ImageRelativePositioner relativePositioner;
        [SerializeField] private GameObject youAreHereIndicator;
        [SerializeField] private GameObject unselectedRing;
        [SerializeField] private GameObject selectedRing;

        /// <summary>
        /// Set by Populate and passed out when this marker's toggle turns on.
        /// </summary>
        private Location _location;


        private void Awake()
        {
            toggle.onValueChanged.AddListener(OnValueChanged);
        }

        private void OnDestroy()
        {
            toggle.onValueChanged.RemoveListener(OnValueChanged);
        }

        public void Populate(Location location, string currentLocationId, string selectedLocationId)
        {
            _location = location;
            label.SetText(location.name.ToUpper(CultureInfo.CurrentCulture));
            // The position comes from the location's relative coordinates, so the marker follows
            // the map layout.
            relativePositioner.normalizedLayout = location.relativePosition;

            bool isSelected = location.id == selectedLocationId;

            selectedRing.SetActive(isSelected);
            unselectedRing.SetActive(!isSelected);

            // Setting the toggle without notify keeps a redraw from re-raising selection or
            // playing the sound.
            toggle.SetIsOnWithoutNotify(location.id == currentLocationId);

            youAreHereIndicator.SetActive(location.id == currentLocationId);
            // Populate is what makes the marker visible again after Hide.
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void OnValueChanged(bool value)
        {
            // Turning a toggle off raises nothing; only the newly chosen marker reports.
            if (!value)
            {
                return;
            }

            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.Toggle);

            OnLocationSelected?.Invoke(_location);
        }
    }
}
