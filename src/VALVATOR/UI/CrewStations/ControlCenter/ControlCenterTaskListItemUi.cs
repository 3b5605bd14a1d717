/*
 * Shows one control-center task row by writing the upper-cased description into all three state
 * labels, then showing only the label and icon whose state equals the given status. The three
 * labels are kept separate so each state can carry its own styling, and switching status changes
 * only which pair is visible.
 */
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.CrewStations.ControlCenter
{
    public class ControlCenterTaskListItemUi : MonoBehaviour
    {
        [SerializeField] private GameObject completedIcon;
        [SerializeField] private GameObject activeIcon;
        [SerializeField] private GameObject pendingIcon;
        [SerializeField] private TextMeshProUGUI completedText;
        [SerializeField] private TextMeshProUGUI activeText;
        [SerializeField] private TextMeshProUGUI pendingText;

        public void UpdateUi(string taskDescription, ControlCenterTaskStatus status)
        {
            // Populating every state label at once keeps the row simple: status changes only need to
            // decide which label is visible, not how to rebuild the string itself.
            string normalizedDescription = taskDescription.ToUpperInvariant();
            completedText.SetText(normalizedDescription);
            activeText.SetText(normalizedDescription);
            pendingText.SetText(normalizedDescription);

            // The status is one value, so at most one of these three comparisons is true; a status
            // other than these three leaves every label hidden.
            completedText.gameObject.SetActive(status == ControlCenterTaskStatus.Completed);
            activeText.gameObject.SetActive(status == ControlCenterTaskStatus.Active);
            pendingText.gameObject.SetActive(status == ControlCenterTaskStatus.Pending);

            // The icons follow the same rule as the labels, so the visible icon always matches the
            // visible label.
            completedIcon.SetActive(status == ControlCenterTaskStatus.Completed);
            activeIcon.SetActive(status == ControlCenterTaskStatus.Active);
            pendingIcon.SetActive(status == ControlCenterTaskStatus.Pending);
        }
    }
}
