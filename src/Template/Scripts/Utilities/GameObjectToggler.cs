/*
 * Switches its own GameObject on or off and raises the matching callback after each change,
 * optionally logging it.
 */
using System;
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class GameObjectToggler : MonoBehaviour
    {
        [SerializeField] bool logStateChanges;
        public Action OnEnabled;
        public Action OnDisabled;
        public Action<bool> OnToggled;

        public void Enable()
        {
            gameObject.SetActive(true);
            OnEnabled?.Invoke();
            if (logStateChanges) Debug.Log($"Enabled {gameObject.name}");
        }

        public void Disable()
        {
            gameObject.SetActive(false);
            OnDisabled?.Invoke();
            if (logStateChanges) Debug.Log($"Disabled {gameObject.name}");
        }

        public void Toggle()
        {
            gameObject.SetActive(!gameObject.activeSelf);
            // Receives the new active state; Enable and Disable raise only their own callbacks,
            // never this one.
            OnToggled?.Invoke(gameObject.activeSelf);
            if (logStateChanges) Debug.Log($"Toggled {gameObject.name} to {gameObject.activeSelf}");
        }
    }
}
