// Stand-in for UnityEngine.UI.Button (Unity UI): raises onClick when clicked while interactable.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        /// <summary>
        /// Unity's Button.onClick also has a setter; here it can only be read.
        /// </summary>
        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }

            m_OnClick.Invoke();
        }
    }
}
