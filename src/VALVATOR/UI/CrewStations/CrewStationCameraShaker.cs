/*
 * Shakes the crew-station camera and its active UI canvases when the viewscreen camera of the
 * assigned ship is shaken, but only while a per-ship permission flag is on. Both signals carry a
 * target object id and are ignored unless it equals the assigned ship's Id. Listeners are added in
 * Awake and removed in OnDestroy, so the component reacts for its whole lifetime, even while
 * disabled.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using deVoid.Utils;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.UI.CrewStations
{
    public class CrewStationCameraShaker : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Camera cam;
        [SerializeField] private float shakeIntensity = 0.2f;
        [SerializeField] private float canvasShakeIntensity = 20;
        [SerializeField] private float shakeDuration = 0.2f;
        [SerializeField] private Transform[] canvases;
        
        /// <summary>
        /// Changed at runtime only by OnAllowCameraShakeOnCrewStationsChanged, and shown read-only
        /// in the inspector; while false, every shake request is dropped.
        /// </summary>
        [SerializeField, ReadOnly] private bool allowCameraShake;

        private void Awake()
        {
            Signals.Get<ViewscreenCameraShakenSignal>().AddListener(ShakeCamera);
            Signals.Get<AllowCameraShakeOnCrewStationsChangedSignal>().AddListener(OnAllowCameraShakeOnCrewStationsChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<ViewscreenCameraShakenSignal>().RemoveListener(ShakeCamera);
            Signals.Get<AllowCameraShakeOnCrewStationsChangedSignal>().RemoveListener(OnAllowCameraShakeOnCrewStationsChanged);
        }

        /// <summary>
        /// The ship-id check comes first, so a shake meant for another ship is ignored even when
        /// shaking is allowed here.
        /// </summary>
        [Button("Shake Camera")]
        private void ShakeCamera(int targetObjectId)
        {
            if (assignedShip.Id != targetObjectId)
                return;

            if (!allowCameraShake)
                return;

            Tween.ShakeCamera(cam, shakeIntensity, shakeDuration);

            // Canvases that are inactive in the hierarchy are skipped. The rest are shaken in
            // local position with their own intensity, which is separate from the camera's
            // (defaults 20 and 0.2), over the same duration.
            foreach (var canvas in canvases) {
                if (canvas.gameObject.activeInHierarchy) {
                    Tween.ShakeLocalPosition(canvas, Vector3.one * canvasShakeIntensity, shakeDuration);
                }
            }
        }

        private void OnAllowCameraShakeOnCrewStationsChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId)
                return;

            allowCameraShake = value;
        }
    }
}
