// Stand-in for UnityEngine.ICanvasRaycastFilter (Unity UI module): lets a UI element accept or refuse a raycast hit.
namespace UnityEngine
{
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}
