/*
 * Tweens the object down to pressedScale with PrimeTween while the pointer is held, and back to
 * unit scale on release.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Template.Scripts.UI
{
    public class ScaleOnClick : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private float pressedScale = 0.9f;
        [SerializeField] private float duration = 0.1f;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            Tween.Scale(transform, Vector3.one * pressedScale, duration);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Tween.Scale(transform, Vector3.one, duration);
        }

        /// <summary>
        /// Snaps back to unit scale so that an object disabled mid-press isn't still shrunk when it
        /// is enabled again.
        /// </summary>
        private void OnDisable()
        {
            transform.localScale = Vector3.one;
        }
    }
}
