// Stand-in for UnityEngine.UI.Selectable (Unity UI): interactable state, tint colours, selection and neighbour search.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        private static readonly List<Selectable> Active = new List<Selectable>();

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;

        protected bool isPointerInside { get; set; }
        protected bool isPointerDown { get; set; }
        protected bool hasSelection { get; set; }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set => m_Colors = value;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Active.Add(this);
        }

        protected override void OnDisable()
        {
            Active.Remove(this);
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            base.OnDisable();
        }

        // Interactable when its own flag is on and no CanvasGroup above it switches interaction off.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }

            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable)
                    {
                        return false;
                    }

                    if (group.ignoreParentGroups)
                    {
                        break;
                    }
                }
            }

            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        public virtual Selectable FindSelectableOnUp() => FindNeighbour(m_Navigation.selectOnUp, 0f, 1f, Navigation.Mode.Vertical);
        public virtual Selectable FindSelectableOnDown() => FindNeighbour(m_Navigation.selectOnDown, 0f, -1f, Navigation.Mode.Vertical);

        // Explicit mode returns the set neighbour; automatic mode picks the nearest active, interactable
        // Selectable in that direction (the one most in line with the direction and closest).
        private Selectable FindNeighbour(Selectable explicitTarget, float dirX, float dirY, Navigation.Mode axis)
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit)
            {
                return explicitTarget;
            }

            if ((m_Navigation.mode & axis) == 0)
            {
                return null;
            }

            Vector3 from = transform.position;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (Selectable other in Active)
            {
                if (other == this || other == null || !other.IsInteractable() || other.m_Navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }

                // Unity measures to the edge of each rect and turns the direction by this object's
                // rotation; this stub compares pivot positions in x and y only. Going up from
                // (0,0), a Selectable at (0,100) scores 100/10000 = 0.01 and one at (30,40) scores
                // 40/2500 = 0.016, so the second wins.
                Vector3 to = other.transform.position;
                float dx = to.x - from.x;
                float dy = to.y - from.y;
                float dot = dx * dirX + dy * dirY;
                float sqr = dx * dx + dy * dy;
                if (dot <= 0f || sqr <= 0f)
                {
                    continue;
                }

                float score = dot / sqr;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }

            return best;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }

            isPointerDown = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                isPointerDown = false;
            }
        }

        /// <summary>
        /// Unity also runs the colour transition on each pointer and selection change; these
        /// handlers only set the flags.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
        }
    }
}
