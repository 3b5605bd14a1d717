// Stand-in for UnityEngine.Vector2 (Unity engine): computes for real.
namespace UnityEngine
{
    public partial struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }
}
