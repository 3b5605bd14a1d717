// Stand-in for UnityEngine.RectTransformUtility (Unity UI module): maps screen points onto a RectTransform's plane.
// Without a camera (overlay canvas) screen pixels are world units, as in Unity.
namespace UnityEngine
{
    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = cam != null
                ? cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f))
                : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 normal = rect.forward;
            float facing = Vector3.Dot(ray.direction, normal);
            if (facing > -1e-6f && facing < 1e-6f)
            {
                return false;
            }

            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            // A hit exactly on the plane, at distance zero, counts here; Unity's Plane.Raycast
            // needs a distance above zero.
            if (distance < 0f)
            {
                return false;
            }

            worldPoint = ray.origin + ray.direction * distance;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 worldPoint))
            {
                return false;
            }

            localPoint = rect.InverseTransformPoint(worldPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 localPoint) && rect.rect.Contains(localPoint);
        }
    }
}
