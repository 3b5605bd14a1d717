// Stand-in for UnityEngine.Vector3 (Unity engine): computes for real.
namespace UnityEngine
{
    public partial struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
