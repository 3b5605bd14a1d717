using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
    /// <summary>
    /// Makes a button look disabled while it stays clickable: the button keeps receiving clicks
    /// (so its listeners can check <see cref="IsEnabled"/>), only its canvas group is faded.
    /// </summary>
    public class ButtonPseudoDisabler : MonoBehaviour
    {
        public Button button;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField, Range(0f, 1f)] private float disabledAlpha = 0.5f;

        public bool IsEnabled { get; private set; } = true;

        /// <summary>
        /// Only the flag and the canvas group alpha change; button.interactable and raycast
        /// blocking are left untouched.
        /// </summary>
        public void SetEnabled(bool value)
        {
            IsEnabled = value;
            canvasGroup.alpha = value ? 1f : disabledAlpha;
        }
    }
}
