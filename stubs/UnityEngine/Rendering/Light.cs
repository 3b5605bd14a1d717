// Stand-in for UnityEngine.Light (Unity rendering): keeps its settings.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public partial class Light : Behaviour
    {
        /// <summary>
        /// type has only a getter here, while Unity's can be set.
        /// </summary>
        [field: SerializeField] public LightType type { get; } = LightType.Point;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public static partial class DynamicGI
    {
        public static void UpdateEnvironment()
        {
        }
    }
}
