// Stand-in for UnityEngine.UI.Extensions.UILineRenderer (Unity UI Extensions): keeps its line points; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UI.Extensions
{
    public partial class UILineRenderer : MaskableGraphic
    {
        private List<Vector2[]> m_Segments;

        public List<Vector2[]> Segments
        {
            get => m_Segments;
            set
            {
                m_Segments = value;
                SetAllDirty();
            }
        }
    }
}
