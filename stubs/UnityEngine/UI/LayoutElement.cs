// Stand-in for UnityEngine.UI.LayoutElement (Unity UI): keeps the layout sizes the code sets; no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public float preferredHeight { get; set; } = -1f;
    }
}
