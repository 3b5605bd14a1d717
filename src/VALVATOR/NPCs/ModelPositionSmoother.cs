/*
 * Moves a detached model container, plus any extra transforms, after this object each frame once
 * DetachAndFollow has unparented them. Until then LateUpdate does nothing. Afterwards it eases the
 * model toward this object's pose and snaps it when it lags too far. OnDestroy removes the
 * detached objects because they are no longer children of this object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.NPCs
{
    public class ModelPositionSmoother : MonoBehaviour
    {
        [SerializeField] private float snapThreshold = 100f;
        [SerializeField] private float smoothSpeed = 10f;
        [SerializeField] private Transform modelContainer;
        [SerializeField] private List<Transform> otherObjects;

        private bool _following;

        private void LateUpdate()
        {
            if (!_following) return;

            var positionDelta = transform.position - modelContainer.position;
            // Comparing squared distances avoids a square root. With the default of 100, a gap of
            // more than 100 units snaps at once.
            if (positionDelta.sqrMagnitude > snapThreshold * snapThreshold)
            {
                modelContainer.position = transform.position;
                modelContainer.rotation = transform.rotation;
                foreach (var other in otherObjects)
                {
                    other.position = transform.position;
                    other.rotation = transform.rotation;
                }
                return;
            }

            // This smoothing does not depend on frame rate. With smoothSpeed 10 and a 0.016 s
            // frame, t = 1 - e^-0.16 ≈ 0.15, so about 15% of the remaining gap is closed.
            var t = 1f - Mathf.Exp(-smoothSpeed * Time.deltaTime);
            var targetPos = Vector3.Lerp(modelContainer.position, transform.position, t);
            var targetRot = Quaternion.Slerp(modelContainer.rotation, transform.rotation, t);
            
            modelContainer.position = targetPos;
            modelContainer.rotation = targetRot;
            foreach (var other in otherObjects)
            {
                // Extra objects take the container's new pose, not an eased pose of their own.
                other.position = targetPos;
                other.rotation = targetRot;
            }
        }

        public void DetachAndFollow(string detachedContainerName)
        {
            modelContainer.parent = null;
            modelContainer.name = detachedContainerName;
            
            foreach (var other in otherObjects)
            {
                other.parent = null;
            }
            
            _following = true;
        }

        private void OnDestroy()
        {
            if (_following && modelContainer != null)
            {
                Destroy(modelContainer.gameObject);
            }

            if (_following && otherObjects != null)
            {
                foreach (var other in otherObjects)
                {
                    if (other != null) Destroy(other.gameObject);
                }
            }
        }
    }
}
