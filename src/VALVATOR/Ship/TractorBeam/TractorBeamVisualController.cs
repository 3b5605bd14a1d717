/*
 * Stretches a beam visual from its own position to the tractor beam's smoothed front point. The
 * visual is hidden while the beam is inactive or its ends nearly meet. Public toggles switch the
 * whole component on or off.
 */
using UnityEngine;

namespace VALVATOR.Ship.TractorBeam
{
    public class TractorBeamVisualController : MonoBehaviour
    {
        [SerializeField] private TractorBeamState tractorBeamState;
        [SerializeField] private Transform visuals;
        [SerializeField] private float distanceScale = 1f;
        [SerializeField] private float smoothingTime = 0.05f;

        private Vector3 _visualsScale = Vector3.one;
        private Vector3 _smoothedFront;
        private Vector3 _targetBack;
        private Vector3 _frontVelocity;
        private bool _wasActivated;

        void Awake()
        {
            visuals.gameObject.SetActive(false);
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the positions read here include that frame's
        /// movement.
        /// </summary>
        void LateUpdate()
        {
            if (!tractorBeamState.IsActivated)
            {
                visuals.gameObject.SetActive(false);
                // Clearing this makes the next activation snap again rather than smooth from a
                // stale point.
                _wasActivated = false;
                return;
            }

            Vector3 targetFront = tractorBeamState.FrontPoint;
            _targetBack = visuals.transform.position;

            // Snap on first activation so the beam doesn't slide in from (0,0,0).
            if (!_wasActivated)
            {
                _smoothedFront = targetFront;
                _frontVelocity = Vector3.zero;
                _wasActivated = true;
            }

            _smoothedFront = Vector3.SmoothDamp(_smoothedFront, targetFront, ref _frontVelocity, smoothingTime);

            Vector3 diff = _smoothedFront - _targetBack;
            // The squared threshold means a 0.01-unit gap, which avoids normalizing a near-zero
            // vector.
            if (diff.sqrMagnitude > 0.0001f)
            {
                visuals.forward = diff.normalized;
                // Only z changes, and x and y stay at 1. For example, a gap of 4 with
                // distanceScale 2 gives a z scale of 8.
                _visualsScale.z = diff.magnitude * distanceScale;
                visuals.localScale = _visualsScale;

                visuals.gameObject.SetActive(true);
            }
            else
            {
                visuals.gameObject.SetActive(false);
            }
        }

        public void DisableWhenNotViewscreen()
        {
            // While disabled, LateUpdate stops, so the visual keeps its last state.
            enabled = false;
        }

        public void EnableWhenViewscreen()
        {
            enabled = true;
        }
    }
}
