// Stand-in for UnityEngine.UI.Navigation (Unity UI): how a Selectable finds its neighbours.
using System;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }
}
