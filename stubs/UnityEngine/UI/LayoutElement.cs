// Stand-in for UnityEngine.UI.LayoutElement (Unity UI): keeps the layout sizes the code sets; no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public bool ignoreLayout { get; set; }
        [field: SerializeField] public float minWidth { get; set; } = -1f;
        [field: SerializeField] public float minHeight { get; set; } = -1f;
        [field: SerializeField] public float preferredWidth { get; set; } = -1f;
        [field: SerializeField] public float preferredHeight { get; set; } = -1f;
        [field: SerializeField] public float flexibleWidth { get; set; } = -1f;
        [field: SerializeField] public float flexibleHeight { get; set; } = -1f;
    }
}
