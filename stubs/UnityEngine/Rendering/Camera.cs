// Stand-in for UnityEngine.Camera (Unity rendering): no drawing; keeps its settings and does the perspective projection math.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();
        [SerializeField] private float? _aspect;

        public Camera()
        {
            lock (All)
            {
                All.Add(this);
            }
        }

        // The first enabled camera whose GameObject is tagged "MainCamera", as in Unity.
        public static Camera main
        {
            get
            {
                lock (All)
                {
                    All.RemoveAll(c => c == null);
                    foreach (Camera camera in All)
                    {
                        if (camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera"))
                        {
                            return camera;
                        }
                    }
                }
                return null;
            }
        }

        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// orthographic, orthographicSize, targetTexture and rect have only getters here, while
        /// Unity lets code set all four.
        /// </summary>
        [field: SerializeField] public bool orthographic { get; }
        [field: SerializeField] public float orthographicSize { get; } = 5f;
        [field: SerializeField] public RenderTexture targetTexture { get; }
        [field: SerializeField] public Rect rect { get; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);

        /// <summary>
        /// aspect cannot be set here, unlike Unity's, which code can assign.
        /// </summary>
        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 16f / 9f);
        }

        // Viewport: (0,0) bottom-left to (1,1) top-right; z = distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            float halfWidth = halfHeight * aspect;
            if (Mathf.Approximately(halfHeight, 0f))
            {
                return new Vector3(0.5f, 0.5f, local.z);
            }
            return new Vector3(0.5f + local.x / (2f * halfWidth), 0.5f + local.y / (2f * halfHeight), local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * position.z;
            float halfWidth = halfHeight * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * halfWidth, (position.y - 0.5f) * 2f * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float w = pixelWidth > 0 ? pixelWidth : 1f;
            float h = pixelHeight > 0 ? pixelHeight : 1f;
            return ViewportToWorldPoint(new Vector3(position.x / w, position.y / h, position.z));
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 far = ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
            // A perspective ray starts at the camera position here, while Unity's ScreenPointToRay
            // starts it on the near clip plane.
            Vector3 origin = orthographic ? ScreenToWorldPoint(new Vector3(position.x, position.y, 0f)) : transform.position;
            return new Ray(origin, (far - origin).normalized);
        }
    }
}
