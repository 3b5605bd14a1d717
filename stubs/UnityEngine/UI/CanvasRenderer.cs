// Stand-in for UnityEngine.CanvasRenderer (Unity UI module): keeps the alpha and colour set on it; nothing is drawn.
namespace UnityEngine
{
    public sealed partial class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        private Color _color = new Color(1f, 1f, 1f, 1f);

        public bool cull { get; set; }

        public float GetAlpha() => _alpha;
        public void SetAlpha(float alpha) => _alpha = alpha;
        public Color GetColor() => _color;
        public void SetColor(Color color) => _color = color;
    }
}
