// Stand-in for UnityEngine.Gizmos (Unity editor drawing): no-ops that keep the colour.
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
