// Stand-in for UnityEngine.UI.ToggleGroup (Unity UI): keeps at most one of its toggles on.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;
        private readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff
        {
            get => m_AllowSwitchOff;
            set => m_AllowSwitchOff = value;
        }

        protected override void Start()
        {
            EnsureValidState();
            base.Start();
        }

        protected override void OnEnable()
        {
            EnsureValidState();
            base.OnEnable();
        }

        public void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
            {
                m_Toggles.Add(toggle);
            }
        }

        public void UnregisterToggle(Toggle toggle)
        {
            m_Toggles.Remove(toggle);
        }

        // Switches every other toggle off.
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // A toggle that is not registered in this group is accepted here and all the others
            // are switched off, whereas Unity's ToggleGroup throws an ArgumentException for it
            // first.
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other == toggle)
                {
                    continue;
                }

                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        public void EnsureValidState()
        {
            if (!m_AllowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0)
            {
                m_Toggles[0].isOn = true;
                NotifyToggleOn(m_Toggles[0]);
            }

            Toggle first = GetFirstActiveToggle();
            if (first != null)
            {
                foreach (Toggle other in ActiveToggles().ToArray())
                {
                    if (other != first)
                    {
                        other.isOn = false;
                    }
                }
            }
        }

        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);

        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t.isOn);

        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();
    }
}
