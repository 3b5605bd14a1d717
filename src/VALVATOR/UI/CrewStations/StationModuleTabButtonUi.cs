/*
 * Holds tab button state for one module. Selecting it shows the selection indicator and clears any
 * attention indicator, while RequestAttention lights the attention indicator only on a tab that is
 * not selected.
 */
using EditorAttributes;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class StationModuleTabButtonUi : MonoBehaviour
    {
        [SerializeField] private PolygonButton polygonButton;
        [SerializeField] private Image icon;
        [SerializeField] private GameObject attentionIndicator;
        [SerializeField] private GameObject selectionIndicator;
        [SerializeField, ReadOnly] private bool selected;

        public PolygonButton Button => polygonButton;

        public void SetIcon(Sprite newIcon)
        {
            icon.sprite = newIcon;
        }

        public void SetSelected(bool value)
        {
            selected = value;
            selectionIndicator.SetActive(selected);

            // Deselecting leaves the attention indicator off until a new request arrives.
            if (selected)
                attentionIndicator.SetActive(false);
        }

        public void RequestAttention()
        {
            if (selected)
                return;

            attentionIndicator.SetActive(true);
        }
    }
}
