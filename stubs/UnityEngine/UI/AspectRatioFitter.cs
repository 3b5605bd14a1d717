// Stand-in for UnityEngine.UI.AspectRatioFitter (Unity UI): keeps its mode and ratio; no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        [field: SerializeField] public AspectMode aspectMode { get; set; }
        [field: SerializeField] public float aspectRatio { get; set; } = 1f;
    }
}
