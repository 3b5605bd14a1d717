/*
 * Sends a TriggerCueCardFromFile cue with an inspector-set id to the assigned ship when the button
 * is clicked, and logs an error instead if that id is empty. The click listener is attached only
 * while the component is enabled.
 */
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdTriggerCueCardButton : MonoBehaviour
    {
        [SerializeField] private CoreTypes.AssignedShip assignedShip;
        [SerializeField] private Button button;
        [SerializeField] private string cueCardId = "";
        
        private void OnEnable()
        {
            button.onClick.AddListener(OnButtonClick);
        }
        
        private void OnDisable()
        {
            button.onClick.RemoveListener(OnButtonClick);
        }
        
        private void OnButtonClick()
        {
            if (string.IsNullOrEmpty(cueCardId))
            {
                Debug.LogError($"[{nameof(FdTriggerCueCardButton)}] Cue card ID is null or empty.");
                return;
            }
            
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = cueCardId }, assignedShip.Id);
        }
    }
}
