/*
 * Controls this ship's viewscreen camera from signals. One signal shakes the camera through a
 * PrimeTween camera shake, another turns shaking on or off, and a third moves the camera between
 * first-person and third-person local offsets. Every handler ignores signals whose id does not
 * match this ship's Id.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.Visuals
{
    public class ViewscreenCameraShaker : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;

        [SerializeField] private float shakeIntensity = 0.2f;
        
        [SerializeField] private float shakeDuration = 0.2f;
        
        [SerializeField] private Camera cam;
        
        /// <summary>
        /// Defaults to false, so shake signals do nothing until a signal turns shaking on.
        /// </summary>
        [SerializeField, ReadOnly] private bool allowCameraShake;

        [SerializeField] private Vector3 firstPersonPosition = Vector3.zero;
        
        /// <summary>
        /// Offset behind and above the parent, used for the third-person view.
        /// </summary>
        [SerializeField] private Vector3 thirdPersonPosition = new(0f, 3f, -15f);
        
        private void Awake()
        {
            Signals.Get<ViewscreenCameraShakenSignal>().AddListener(ShakeCamera);
            Signals.Get<AllowCameraShakeOnViewscreenChangedSignal>().AddListener(OnAllowCameraShakeOnViewscreenChanged);
            Signals.Get<ViewscreenCameraPositionChangedSignal>().AddListener(OnViewscreenCameraPositionChanged);
        }
        
        private void OnDestroy()
        {
            Signals.Get<ViewscreenCameraShakenSignal>().RemoveListener(ShakeCamera);
            Signals.Get<AllowCameraShakeOnViewscreenChangedSignal>().RemoveListener(OnAllowCameraShakeOnViewscreenChanged);
            Signals.Get<ViewscreenCameraPositionChangedSignal>().RemoveListener(OnViewscreenCameraPositionChanged);
        }

        [Button("Shake Camera")]
        private void ShakeCamera(int targetObjectId)
        {
            if (assignedShip.Id != targetObjectId) return;
            
            // Shake requests that arrive while shaking is off are dropped, not queued.
            if (!allowCameraShake) return;
            
            // Strength and duration come from the inspector fields. The frequency is fixed at 10.
            Tween.ShakeCamera(
                cam, 
                strength: shakeIntensity, 
                duration: shakeDuration, 
                frequency: 10f
            );
        }
        
        private void OnAllowCameraShakeOnViewscreenChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId) return;
            allowCameraShake = value;
        }
        
        private void OnViewscreenCameraPositionChanged(int targetObjectId, ViewscreenCameraPosition value)
        {
            if (assignedShip.Id != targetObjectId) return;
            // Only ThirdPerson picks the third-person offset. Every other value uses the
            // first-person offset. The position is local, so it is relative to the camera's
            // parent.
            cam.transform.localPosition = value == ViewscreenCameraPosition.ThirdPerson ? thirdPersonPosition : firstPersonPosition;
        }
    }
}
