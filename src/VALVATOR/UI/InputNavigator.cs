/*
 * Gives Tab and Shift+Tab navigation between UI selectables. On a Tab press it asks the selected
 * object's Selectable for its down neighbour, or its up neighbour when Shift is held, and selects
 * that neighbour. Nothing happens when nothing is selected or there is no neighbour.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class InputNavigator : MonoBehaviour
    {
        private EventSystem _eventSystem;

        private void Start()
        {
            _eventSystem = EventSystem.current;
        }

        private void Update()
        {
            // Re-fetched while null because EventSystem.current may not be set yet when Start
            // runs.
            if (_eventSystem == null)
                _eventSystem = EventSystem.current;

            if (Input.GetKeyDown(KeyCode.Tab) == false) return;

            Selectable next = null;

            if (Input.GetKey(KeyCode.LeftShift) == true || Input.GetKey(KeyCode.RightShift) == true)
            {
                if (_eventSystem.currentSelectedGameObject != null && _eventSystem.currentSelectedGameObject.GetComponent<Selectable>() != null)
                    next = _eventSystem.currentSelectedGameObject.GetComponent<Selectable>().FindSelectableOnUp();
            }
            else
            {
                if (_eventSystem.currentSelectedGameObject != null && _eventSystem.currentSelectedGameObject.GetComponent<Selectable>() != null)
                    next = _eventSystem.currentSelectedGameObject.GetComponent<Selectable>().FindSelectableOnDown();
            }

            if (next != null)
            {
                SelectNext(next);
            }
        }

        private void SelectNext(Selectable next)
        {
            var tmpInputField = next.GetComponent<TMP_InputField>();
            // TMP input fields get a simulated pointer click before selection, so they react as if
            // the user had clicked them.
            if(tmpInputField != null)
                tmpInputField.OnPointerClick(new PointerEventData(_eventSystem));

            _eventSystem.SetSelectedGameObject(next.gameObject, new BaseEventData(_eventSystem));
        }
    }
}
