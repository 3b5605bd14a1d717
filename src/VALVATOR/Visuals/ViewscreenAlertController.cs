/*
 * Shows or hides this ship's alert trim when an alert level signal for its id arrives. Yellow and
 * red tint the trim and make it visible. Green, and any other text, count as not visible. Show and
 * Hide are only called when visibility actually changes.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.Visuals
{
    public class ViewscreenAlertController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        
        [SerializeField] private ShowAndHideEffect showAndHideEffect;
        
        [SerializeField] private Image trim;
        
        [SerializeField] private Color yellowAlertColor = Color.yellow;
        
        [SerializeField] private Color redAlertColor = Color.red;
        
        /// <summary>
        /// Last received level, serialized read-only so it can be seen in the inspector.
        /// </summary>
        [SerializeField, Space(10), ReadOnly] private string alertLevel;

        private void Awake()
        {
            Signals.Get<AlertLevelChangedSignal>().AddListener(OnAlertLevelChanged);
        }
        
        private void OnDestroy()
        {
            Signals.Get<AlertLevelChangedSignal>().RemoveListener(OnAlertLevelChanged);
        }
        
        /// <summary>
        /// Starts false, matching a hidden trim, so the first yellow or red signal calls Show.
        /// </summary>
        private bool _prevVisible;
        
        private void OnAlertLevelChanged(int targetObjectId, string newAlertLevel)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            alertLevel = newAlertLevel;
            
            var visible = false;
            
            // Matching ignores case. A level not listed here leaves the trim colour unchanged and
            // counts as not visible, so it hides the trim like green does.
            switch (alertLevel.ToLower())
            {
                case "green":
                    visible = false;
                    break;
                case "yellow":
                    trim.color = yellowAlertColor;
                    visible = true;
                    break;
                case "red":
                    trim.color = redAlertColor;
                    visible = true;
                    break;
            }

            // Going from yellow to red keeps visible true, so only the colour changes and the show
            // effect is not replayed.
            var shouldTrigger = visible != _prevVisible;
            _prevVisible = visible;
            if (!shouldTrigger) return;
            
            if (visible)
                showAndHideEffect.Show();
            else
                showAndHideEffect.Hide();
        }
    }
}
