using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Defense
{
    /// <summary>
    /// Clicked passes on the PointerEventData, which Button.onClick does not supply.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(Button))]
    public class ShieldButtonPointerRelay : MonoBehaviour, IPointerClickHandler
    {
        public event Action<PointerEventData> Clicked;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Keep this helper behaving like a normal Button so raw pointer handling
            // doesn't bypass the Button's interactable rules.
            if (!GetComponent<Button>().IsInteractable())
            {
                // Clicks on a non-interactable button raise nothing.
                return;
            }

            Clicked?.Invoke(eventData);
        }
    }
}
