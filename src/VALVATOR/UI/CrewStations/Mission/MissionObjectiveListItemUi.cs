/*
 * Renders one mission objective as a list row. The upper-cased objective id is written into all
 * three text variants, and only the text and icon matching the objective's status are active. A
 * status other than Completed, Pending or Failed leaves every text and icon hidden.
 */
using VALVATOR.CoreTypes.Mission;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Mission
{
    public class MissionObjectiveListItemUi : MonoBehaviour
    {
        [SerializeField] private GameObject completedIcon;
        [SerializeField] private GameObject failedIcon;
        [SerializeField] private GameObject pendingIcon;

        [SerializeField] private TextMeshProUGUI completedText;
        [SerializeField] private TextMeshProUGUI pendingText;
        [SerializeField] private TextMeshProUGUI failedText;

        public void UpdateUi(MissionObjective objective)
        {
            var objectiveText = objective.id.ToUpperInvariant();

            // Because all three texts are set, the row stays correct whichever variant the status
            // flags activate.
            completedText.SetText(objectiveText);
            pendingText.SetText(objectiveText);
            failedText.SetText(objectiveText);

            completedText.gameObject.SetActive(objective.status == MissionObjectiveStatus.Completed);
            pendingText.gameObject.SetActive(objective.status == MissionObjectiveStatus.Pending);
            failedText.gameObject.SetActive(objective.status == MissionObjectiveStatus.Failed);

            completedIcon.SetActive(objective.status == MissionObjectiveStatus.Completed);
            pendingIcon.SetActive(objective.status == MissionObjectiveStatus.Pending);
            failedIcon.SetActive(objective.status == MissionObjectiveStatus.Failed);
        }
    }
}
