/*
 * Exposes OnEnable and Start as inspector events: onEnable fires on every activation, onStart only
 * once, after the first onEnable.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Template.Scripts.Utilities
{
    public class MonoBehaviorEventUtility : MonoBehaviour
    {
        public UnityEvent onEnable = new UnityEvent();
        public UnityEvent onStart = new UnityEvent();

        private void OnEnable()
        {
            onEnable?.Invoke();
        }

        private void Start()
        {
            onStart?.Invoke();
        }
    }
}
