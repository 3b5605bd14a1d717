using UnityEngine;

namespace Template.Scripts.Utilities
{
    [RequireComponent(typeof(MeshRenderer))]
    public class FullscreenQuad : MonoBehaviour
    {
        [SerializeField] Camera targetCamera;
        [SerializeField] float distance = 5f;
        
        float _lastAspect;
        float _lastFOV;
        
        void Start()
        {
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }
            AdjustQuad();
        }

        void Update()
        {
            // Only adjust the quad if the camera’s aspect ratio or FOV has changed
            if (Mathf.Approximately(targetCamera.aspect, _lastAspect) &&
                Mathf.Approximately(targetCamera.fieldOfView, _lastFOV))
            {
                return;
            }
            AdjustQuad();
        }
        
        [ContextMenu("Adjust Quad")]
        void AdjustQuad()
        {
            // Calculate the height of the quad at the specified distance
            float height = 2.0f * distance * Mathf.Tan(targetCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float width = height * targetCamera.aspect;

            // Scale the quad
            transform.localScale = new Vector3(width, height, 1f);

            // Position the quad in front of the camera
            transform.position = targetCamera.transform.position + targetCamera.transform.forward * distance;
            transform.rotation = targetCamera.transform.rotation;
            
            // Store last known values
            _lastAspect = targetCamera.aspect;
            _lastFOV = targetCamera.fieldOfView;
        }

        public void SetDistance(float value)
        {
            // Clamped above zero so the quad stays in front of the camera and keeps a non-zero
            // size.
            distance = Mathf.Max(Mathf.Epsilon, value);
            AdjustQuad();
        }
    }
}
