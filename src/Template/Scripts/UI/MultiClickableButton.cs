/*
 * Splits pointer clicks on this object by mouse button: a left click raises onLeftClick, a right
 * click raises both the inspector event onRightClick and the code event OnRightClick, and other
 * buttons are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Template.Scripts.UI
{
    public class MultiClickableButton : MonoBehaviour, IPointerClickHandler
    {
        public UnityEvent onLeftClick = new UnityEvent();
        public UnityEvent onRightClick = new UnityEvent();

        public event Action OnRightClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            switch (eventData.button)
            {
                case PointerEventData.InputButton.Left:
                    onLeftClick?.Invoke();
                    break;
                case PointerEventData.InputButton.Right:
                    onRightClick?.Invoke();
                    OnRightClick?.Invoke();
                    break;
            }
        }
    }
}
