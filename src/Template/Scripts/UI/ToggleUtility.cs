/*
 * Forwards a Toggle's value changes to several UnityEvents: the value, its inverse, and a
 * parameterless event for on or for off.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Template.Scripts.UI
{
    public class ToggleUtility : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        
        public UnityEvent<bool> onToggleValueChanged;
        public UnityEvent<bool> onToggleValueChangedInverted;
        public UnityEvent onIsOnTrue;
        public UnityEvent onIsOnFalse;

        private void Awake()
        {
            // Falls back to a Toggle on the same GameObject; if none is found, logs an error and
            // disables this component.
            if (toggle == null)
            {
                toggle = GetComponent<Toggle>();
            }

            if (toggle != null)
            {
                toggle.onValueChanged.AddListener(OnToggleValueChanged);
            }
            else
            {
                Debug.LogError("[ToggleUtility] Toggle component not found on GameObject");
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            if (toggle != null)
            {
                // Removes the listener added in Awake, so the Toggle does not keep calling into a
                // destroyed component.
                toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            }
        }

        private void OnToggleValueChanged(bool value)
        {
            onToggleValueChanged?.Invoke(value);
            onToggleValueChangedInverted?.Invoke(!value);

            // Exactly one of the two parameterless events fires, after both bool events.
            if (value)
            {
                onIsOnTrue?.Invoke();
            }
            else
            {
                onIsOnFalse?.Invoke();
            }
        }
    }
}
