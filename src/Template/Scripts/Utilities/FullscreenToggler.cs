/*
 * Offers a single method that switches Screen.fullScreen between windowed and fullscreen.
 */
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class FullscreenToggler : MonoBehaviour
    {
        public void ToggleFullscreen() => Screen.fullScreen = !Screen.fullScreen;
    }
}
