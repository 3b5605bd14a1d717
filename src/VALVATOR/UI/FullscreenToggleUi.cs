/*
 * Syncs a Toggle with the current fullscreen state each time the object is enabled, without firing
 * the toggle's listeners.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class FullscreenToggleUi : MonoBehaviour
    {
        [SerializeField] private Toggle fullscreenToggle;

        private void OnEnable()
        {
            fullscreenToggle.SetIsOnWithoutNotify(Screen.fullScreen);
        }
    }
}
