// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI): the current event system and the selected object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        public static EventSystem current
        {
            get => Systems.Count > 0 ? Systems[0] : null;
        }

        public GameObject currentSelectedGameObject => _selected;

        protected override void OnEnable()
        {
            base.OnEnable();
            Systems.Add(this);
        }

        protected override void OnDisable()
        {
            Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        // Deselects the old object and selects the new one, calling their IDeselectHandler / ISelectHandler components.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made while selecting returns silently here, where Unity logs an error.
            if (_selecting || selected == _selected)
            {
                return;
            }

            _selecting = true;
            try
            {
                GameObject old = _selected;
                _selected = selected;
                if (old != null)
                {
                    // Handlers on disabled components are called too, whereas Unity's event
                    // dispatch skips behaviours that are not active and enabled.
                    foreach (IDeselectHandler handler in old.GetComponents<IDeselectHandler>())
                    {
                        handler.OnDeselect(pointer);
                    }
                }

                if (selected != null)
                {
                    foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>())
                    {
                        handler.OnSelect(pointer);
                    }
                }
            }
            finally
            {
                _selecting = false;
            }
        }
    }
}
