// Stand-in for UnityEngine.CanvasRenderer (Unity UI module): keeps the alpha and colour set on it; nothing is drawn.
namespace UnityEngine
{
    public sealed partial class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public void SetAlpha(float alpha) => _alpha = alpha;
    }
}
