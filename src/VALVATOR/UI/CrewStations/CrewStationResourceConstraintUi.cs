/*
 * Shows whether one ship system, picked by systemId on the assigned ship, has too little health or
 * power to run. Both percent signals store their value and call RefreshUi. RefreshUi passes the
 * percentages to the gradient texts and counts the resources below 25 percent. When that count
 * goes from zero to non-zero, the offline effect shows and the online objects hide; when it drops
 * back to zero, the reverse happens. Turning off requireRepair or requirePower makes that resource
 * ignore its signal and never count as offline.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using Template.Scripts.UI;
using UnityEngine;

namespace VALVATOR.UI.CrewStations
{
    public class CrewStationResourceConstraintUi : MonoBehaviour
    {
        [SerializeField]
        private AssignedShip assignedShip;
        [SerializeField]
        private string systemId;
        [Header("Repair")]
        [SerializeField]
        private bool requireRepair = true;
        [SerializeField]
        private GameObject repairContainer;
        [SerializeField]
        private GradientPercentText[] repairValues;
        [Header("Power")]
        [SerializeField]
        private bool requirePower = true;
        [SerializeField]
        private GameObject powerContainer;
        [SerializeField]
        private GradientPercentText[] powerValues;
        [Header("Other References")]
        [SerializeField]
        private ShowAndHideEffect offlineEffect;
        [SerializeField]
        private GameObject[] onlineObjects;
        /// <summary>
        /// Both start at full (1), so nothing counts as offline before the first signal arrives.
        /// </summary>
        private float _repairPercent = 1f;
        private float _powerPercent = 1f;
        private bool _repairOffline;
        private bool _powerOffline;

        private void Awake()
        {
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener(OnSystemHealthPercentChanged);
            Signals.Get<SystemPowerPercentChangedSignal>().AddListener(OnSystemPowerPercentChanged);
            // The warning containers start hidden. RefreshUi sets them again only when the offline
            // count changes.
            repairContainer.SetActive(false);
            powerContainer.SetActive(false);
        }

        private void OnDestroy()
        {
            Signals.Get<SystemHealthPercentChangedSignal>().RemoveListener(OnSystemHealthPercentChanged);
            Signals.Get<SystemPowerPercentChangedSignal>().RemoveListener(OnSystemPowerPercentChanged);
        }

        private void OnSystemHealthPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (!requireRepair)
            {
                return;
            }

            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            if (systemKey != systemId)
            {
                return;
            }

            _repairPercent = value;
            RefreshUi();
        }

        private void OnSystemPowerPercentChanged(int targetObjectId, string systemKey, float value)
        {
            if (!requirePower)
            {
                return;
            }

            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            if (systemKey != systemId)
            {
                return;
            }

            _powerPercent = value;
            RefreshUi();
        }

        private void RefreshUi()
        {
            if (requireRepair)
            {
                foreach (var value in repairValues)
                {
                    value.SetPercent(_repairPercent);
                }
            }

            if (requirePower)
            {
                foreach (var value in powerValues)
                {
                    value.SetPercent(_powerPercent);
                }
            }

            // Despite the names, wasOnline and isOnline hold counts of offline resources: 0 means
            // fully online. Counting before and after the flags are updated lets the rest of the
            // method react only to transitions.
            var wasOnline = CountOfflineElements();
            // The test is strictly below 0.25. For example, 0.25 stays online and 0.24 goes
            // offline.
            var repairOffline = requireRepair && _repairPercent < 0.25f;
            _repairOffline = repairOffline;
            var powerOffline = requirePower && _powerPercent < 0.25f;
            _powerOffline = powerOffline;
            var isOnline = CountOfflineElements();
            // When the count is unchanged, the containers, effect and online objects are left as
            // they are.
            if (wasOnline == isOnline)
            {
                return;
            }

            repairContainer.SetActive(_repairOffline);
            powerContainer.SetActive(_powerOffline);

            if (isOnline > 0)
            {
                // Moving between one and two offline resources (1 to 2, or 2 to 1) only updates
                // the containers above, because the effect is already shown.
                if (wasOnline != 0)
                {
                    return;
                }

                offlineEffect.Show(false);

                foreach (var element in onlineObjects)
                {
                    element.SetActive(false);
                }
            }
            else
            {
                // Reached only when the count falls to zero from a non-zero value, since equal
                // counts returned earlier.
                offlineEffect.Hide(false);

                foreach (var element in onlineObjects)
                {
                    element.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Returns 0, 1 or 2, one for each resource currently flagged offline.
        /// </summary>
        private int CountOfflineElements()
        {
            var count = 0;

            if (_repairOffline)
            {
                count++;
            }

            if (_powerOffline)
            {
                count++;
            }

            return count;
        }
    }
}
