// Stand-in for UnityEngine.UI.CanvasScaler (Unity UI): keeps its scaling settings.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class CanvasScaler : UIBehaviour
    {
        [field: SerializeField] public Vector2 referenceResolution { get; } = new Vector2(800f, 600f);
    }
}
