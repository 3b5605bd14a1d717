/*
 * Hides the exit button inherited from ReconnectionUiBase when the object starts, then shows it
 * again after exitButtonDelay seconds (30 by default), using a coroutine Start.
 */
using System.Collections;
using UnityEngine;

namespace VALVATOR.UI.CrewStations
{
    public class CrewStationReconnectionUi : ReconnectionUiBase
    {
        [SerializeField]
        private float exitButtonDelay = 30f;

        private IEnumerator Start()
        {
            exitButton.gameObject.SetActive(false);
            yield return new WaitForSeconds(exitButtonDelay);
            exitButton.gameObject.SetActive(true);
        }
    }
}
