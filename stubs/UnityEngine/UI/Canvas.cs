// Stand-in for UnityEngine.Canvas / RenderMode (Unity UI module): keeps its settings; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; }
    }
}
