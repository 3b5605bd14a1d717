/*
 * Help toggle in the station header. A click dispatches CrewStationHelpOverlayChanged with the
 * opposite of helpShown. The icon colour changes only when that signal is received, so the button
 * follows the shared help state rather than counting its own clicks.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class HeaderHelpButtonUi : MonoBehaviour
    {
        [SerializeField]
        private PolygonButton polygonButton;
        [SerializeField]
        private Image icon;
        [SerializeField]
        private Color defaultColor = Color.white;
        [SerializeField]
        private Color helpShownColor = Color.cyan;
        /// <summary>
        /// Written only by the signal handler. It is shown read-only in the inspector.
        /// </summary>
        [SerializeField, ReadOnly]
        private bool helpShown;

        private void Awake()
        {
            Signals.Get<CrewStationHelpOverlayChanged>().AddListener(OnHelpOverlayChanged);
            polygonButton.onClick.AddListener(OnHelpButtonClicked);
        }

        private void OnDestroy()
        {
            Signals.Get<CrewStationHelpOverlayChanged>().RemoveListener(OnHelpOverlayChanged);
            polygonButton.onClick.RemoveListener(OnHelpButtonClicked);
        }

        private void OnHelpButtonClicked()
        {
            Signals.Get<CrewStationHelpOverlayChanged>().Dispatch(!helpShown);
        }

        private void OnHelpOverlayChanged(bool value)
        {
            helpShown = value;

            icon.color = helpShown ? helpShownColor : defaultColor;
        }
    }
}
