/*
 * Exposes a HexButton's button and click event, and fills its title, label and icon. TitleText and
 * LabelText return empty strings when the text components are unassigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class HexButtonGizmo : MonoBehaviour
    {
        [SerializeField] private HexButton hexButton;
        [SerializeField] private TextMeshProUGUI title;
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private Image icon;

        public PolygonButton Button => hexButton.Button;
        public UnityEvent OnClick => hexButton.onClick;
        public string TitleText => title ? title.text : string.Empty;
        public string LabelText => label ? label.text : string.Empty;

        /// <summary>
        /// Both texts are uppercased with the invariant culture. A null argument throws at
        /// ToUpperInvariant.
        /// </summary>
        public void PopulateUi(string titleText, string labelText)
        {
            title.SetText(titleText.ToUpperInvariant());
            label.SetText(labelText.ToUpperInvariant());
        }

        public void SetIcon(Sprite sprite)
        {
            icon.sprite = sprite;
        }
    }
}
