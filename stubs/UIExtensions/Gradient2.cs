// Stand-in for UnityEngine.UI.Extensions.Gradient2 (Unity UI Extensions): a gradient tint effect that keeps its gradient; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public partial class Gradient2 : UIBehaviour
    {
        [SerializeField] private Gradient _effectGradient = new Gradient();

        public Gradient EffectGradient
        {
            get => _effectGradient;
            set => _effectGradient = value;
        }
    }
}
