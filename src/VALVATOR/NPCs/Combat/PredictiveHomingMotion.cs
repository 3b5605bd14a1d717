/*
 * Steers a projectile toward a moving target each frame by predicting where the target will be
 * when the projectile arrives, bending that aim point around obstacles, turning toward it and
 * moving along its own forward axis. Flight values arrive through the controller's OnLaunched
 * event, so the component stays idle until it has a state object reporting alive and a launch has
 * supplied a target that still exists. Each Update runs in a fixed order: prediction, collision
 * adjustment, rotation, then movement. Rotation reads the avoidance flag that the adjustment step
 * sets in the same frame.
 */
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class PredictiveHomingMotion : MonoBehaviour
    {
        [Header("Mode")]
        [SerializeField]
        private ProjectileMode mode;
        
        [Header("References for Networked Usage (leave null for local projectiles)")]
        [SerializeField]
        private ProjectileController projectileController;
        [SerializeField]
        private WeaponStateBase projectileState;

        /// <summary>
        /// The interface references used at runtime. They are filled from the serialized fields in
        /// networked mode, or from SetControllerAndState otherwise.
        /// </summary>
        private IProjectileController _projectileController;
        private IProjectileState _projectileState;
        
        [Header("Motion")]
        [SerializeField, ReadOnly]
        private float moveSpeed = 300f;
        [SerializeField, ReadOnly]
        private float baseRotateSpeed = 3f;
        
        [Header("Settings")]
        [SerializeField]
        private LayerMask layerMask;
        [SerializeField]
        private AdvancedSettings advanced;
        [SerializeField]
        private bool reduceCollisions = true;

        private Transform _target;
        /// <summary>
        /// The target's position from the previous frame, used with the current position to
        /// estimate the target's velocity.
        /// </summary>
        private Vector3 _targetLastPos = Vector3.zero;
        private Vector3 _step;

        private float _launchTime;
        private float _lifespan;
        private Vector3 _interceptPoint = Vector3.zero;
        private Vector3 _adjustedInterceptPoint = Vector3.zero;
        /// <summary>
        /// Set when any obstacle redirected the aim this frame. It raises the turn rate and
        /// switches the gizmo colours.
        /// </summary>
        private bool _collisionAvoidanceNecessary;
        private float _progressThroughLifespan;

        /// <summary>
        /// Distance to the aim point below which forward speed starts dropping toward 20% of
        /// moveSpeed.
        /// </summary>
        private const float MoveDistanceThreshold = 20f;
        private const float RotationLifespanMultiplier = 10f;
        private const float RotationDistanceMultiplier = 10f;
        /// <summary>
        /// Distance to the target below which the turn rate starts rising toward
        /// RotationDistanceMultiplier.
        /// </summary>
        private const float RotationDistanceThreshold = 40f;

        private void Awake()
        {
            // Local projectiles skip this wiring and must be connected through
            // SetControllerAndState.
            if (mode == ProjectileMode.Networked)
            {
                _projectileController = this.projectileController;
                _projectileState = this.projectileState;
                
                if (_projectileController != null)
                {
                    _projectileController.OnLaunched += OnLaunched;
                }
            }
        }

        private void OnDestroy()
        {
            if (_projectileController != null)
            {
                _projectileController.OnLaunched -= OnLaunched;
            }
        }

        public void SetControllerAndState(IProjectileController controller, IProjectileState state)
        {
            // Unsubscribes from any previous controller first, so re-wiring never delivers a
            // launch twice.
            if (_projectileController != null)
            {
                _projectileController.OnLaunched -= OnLaunched;
            }
            
            _projectileController = controller;
            _projectileState = state;
            
            if (_projectileController != null)
            {
                _projectileController.OnLaunched += OnLaunched;
            }
        }

        private void OnLaunched(Transform launchPoint, Transform newTarget, float newMoveSpeed, float newRotateSpeed, float newLifespan)
        {
            // Snaps to the launch transform and clears tracking from any earlier flight before
            // taking the new speeds.
            transform.position = launchPoint.position;
            transform.rotation = launchPoint.rotation;
            
            _target = newTarget;
            _targetLastPos = Vector3.zero;
            _step = Vector3.zero;

            _lifespan = newLifespan;

            _launchTime = Time.time;

            moveSpeed = newMoveSpeed;
            baseRotateSpeed = newRotateSpeed;
        }

        private void Update() 
        {
            // Steering also halts once the target is destroyed.
            if (_projectileState == null || !_projectileState.IsAlive || _target == null) return;
            
            // Fraction of the lifespan elapsed. It can exceed 1, which the Mathf.Lerp calls clamp.
            _progressThroughLifespan = (Time.time - _launchTime) / _lifespan;
            
            UpdateInterceptPoints();
            
            RotateTowardsIntercept();
            
            MoveForward();
        }

        private void UpdateInterceptPoints()
        {
            // Predict must read the previous position before the next line overwrites it.
            _interceptPoint = Predict(transform.position, _target.position, _targetLastPos, moveSpeed);
            _targetLastPos = _target.position;
            
            _collisionAvoidanceNecessary = false;
            _adjustedInterceptPoint = reduceCollisions ? GetCollisionFreeInterceptPoint() : _interceptPoint;
        }
        
        private void RotateTowardsIntercept()
        {
            Quaternion targetRotation = Quaternion.LookRotation(_adjustedInterceptPoint - transform.position);
            // The turn rate grows with age, from 1x at launch to 10x at the end of the lifespan.
            float lifespanSlerpMultiplier = Mathf.Lerp(1f, RotationLifespanMultiplier, _progressThroughLifespan);
            float distanceSlerpMultiplier = 1f;
            float distToTargetSqr = (_target.position - transform.position).sqrMagnitude;
            // Within 1 unit the full 10x boost applies. Otherwise the boost scales with squared
            // distance: at 20 units, 400/1600 leaves 0.75, and Lerp(1, 10, 0.75) = 7.75. At 40
            // units or more the boost is 1x.
            if (distToTargetSqr < 1)
            {
                distanceSlerpMultiplier = RotationDistanceMultiplier;
            }
            else
            {
                float distSlerpValue = Mathf.Clamp01(1f - (distToTargetSqr / (RotationDistanceThreshold * RotationDistanceThreshold)));
                distanceSlerpMultiplier = Mathf.Lerp(1f, RotationDistanceMultiplier, distSlerpValue);
            }
            float emergencyMultiplier = _collisionAvoidanceNecessary ? advanced.emergencyRotateMultiplier : 1f;
            float totalRotateMultiplier = lifespanSlerpMultiplier * distanceSlerpMultiplier * emergencyMultiplier;
            float thrustRotateSpeed = this.baseRotateSpeed * totalRotateMultiplier;
            // Quaternion.Lerp clamps its factor to 1, so a large product snaps straight onto the
            // aim direction. Example: base 3, halfway through life (5.5x) and 20 units out (7.75x)
            // gives about 128. Times a 0.016 s frame that is about 2, a full snap.
            transform.rotation = Quaternion.Lerp(transform.rotation, targetRotation, Time.deltaTime * thrustRotateSpeed);
        }
        
        private void MoveForward()
        {
            // Speed eases from moveSpeed down to 20% of it inside MoveDistanceThreshold of the aim
            // point. Example: moveSpeed 300 at 10 units gives 1 - 100/400 = 0.75, and Lerp(300,
            // 60, 0.75) = 120.
            float minMoveSpeed = moveSpeed * 0.2f;

            float distToTargetSqr = (_adjustedInterceptPoint - transform.position).sqrMagnitude;
            float distLerpValue = Mathf.Clamp01(1f - (distToTargetSqr / (MoveDistanceThreshold * MoveDistanceThreshold)));
            float currentThrustSpeed = Mathf.Lerp(moveSpeed, minMoveSpeed, distLerpValue);
            
            // Moves along the current facing, not straight at the aim point, so the path curves as
            // the rotation catches up.
            _step = transform.forward * (Time.deltaTime * currentThrustSpeed);
            transform.position += _step;
        }

        private Vector3 GetCollisionFreeInterceptPoint()
        {
            Vector3 adjustedInterceptPoint = _interceptPoint;

            // Each pass linecasts to the current aim point. A hit on anything other than the
            // target's own transform, including a child collider, makes the aim slide along the
            // hit surface. The loop repeats until the line is clear, it reaches the target, or the
            // iterations run out.
            for (int i = 0; i < advanced.maxCollisionAvoidanceIterations; i++)
            {
                bool hittingTarget = Physics.Linecast(transform.position, adjustedInterceptPoint, out var hit, layerMask);

                if (hittingTarget && hit.collider.transform != _target)
                {
                    _collisionAvoidanceNecessary = true;
                    var difference = (adjustedInterceptPoint - transform.position);
                    // Removes the part of the direction that lies along the surface normal,
                    // leaving its projection onto the surface plane. If the direction lies exactly
                    // along the normal, the tangent is zero and the aim stays on the hit point.
                    var reversePerpendicular = hit.normal * Vector3.Dot(difference, hit.normal);
                    var tangent = (difference - reversePerpendicular).normalized;
                    
                    var redirect = tangent * advanced.collisionAvoidanceStep;
                    // The new aim sits collisionAvoidanceStep units along the surface from where
                    // the line hit.
                    adjustedInterceptPoint = hit.point + redirect;
                }
                else
                {
                    break;
                }
            }

            return adjustedInterceptPoint;
        }
        
        /// <summary>
        /// Values set here last only until the next OnLaunched overwrites them.
        /// </summary>
        public void SetSpeed(float newSpeed)
        {
            moveSpeed = newSpeed;
        }
        
        public void SetRotateSpeed(float newRotateSpeed)
        {
            baseRotateSpeed = newRotateSpeed;
        }
        
        internal float GetRotateSpeed()
        {
            return baseRotateSpeed;
        }

        /// <summary>
        /// Target velocity comes from the frame-to-frame change in position, which assumes
        /// _targetLastPos was recorded one frame earlier.
        /// </summary>
        private static Vector3 Predict(Vector3 shooterPosition, Vector3 targetPosition, Vector3 targetLastPosition, float projectileSpeed)
        {
            var targetVelocity = (targetPosition - targetLastPosition) / Time.deltaTime;
            var projectedFlightTime = GetProjectedFlightTime((targetPosition - shooterPosition), targetVelocity, projectileSpeed);
            
            // A negative, zero or NaN flight time means there is no usable solution, so the aim
            // falls back to the target's current position.
            if (!(projectedFlightTime > 0f)) return targetPosition;
            return targetPosition + projectedFlightTime * targetVelocity;
        }

        /// <summary>
        /// Solves (|v|² − s²)t² + 2(v·d)t + |d|² = 0 for the time a projectile of speed s needs to
        /// meet a target at offset d moving at velocity v, using the form 2c / (√det − b). Example:
        /// a stationary target 600 units away at speed 300 gives √det = 2·300·600 = 360000, so t =
        /// 720000 / 360000 = 2 s.
        /// </summary>
        private static float GetProjectedFlightTime(Vector3 distanceToTarget, Vector3 targetVelocity, float projectileSpeed)
        {
            var targetVelocitySquaredMagnitude = Vector3.Dot(targetVelocity, targetVelocity);
            var targetProjectileSpeedSquaredMagnitude = projectileSpeed * projectileSpeed;
            var delta = targetVelocitySquaredMagnitude - targetProjectileSpeedSquaredMagnitude;
            
            var deltaPositionVelocityDotProduct = 2f * Vector3.Dot(targetVelocity, distanceToTarget);
            var deltaPositionSquaredMagnitude = Vector3.Dot(distanceToTarget, distanceToTarget); 

            var det = (deltaPositionVelocityDotProduct * deltaPositionVelocityDotProduct) - 4f * delta * deltaPositionSquaredMagnitude;
            
            // No real root means the projectile cannot catch the target, and -1 signals that to
            // Predict.
            if (!(det > 0f)) return -1f;
            
            return 2f * deltaPositionSquaredMagnitude / (Mathf.Sqrt(det) - deltaPositionVelocityDotProduct);
        }
        
        private void OnDrawGizmos()
        {
            // Yellow marks the raw prediction and cyan the adjusted aim. The lines are red and
            // blue when avoidance changed the aim, and green otherwise.
            if (!advanced.drawGizmos) return;

            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(_interceptPoint, 10);
        
            Gizmos.color = Color.cyan;
            Gizmos.DrawSphere(_adjustedInterceptPoint, 7);
        
            if (_collisionAvoidanceNecessary)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.position, _interceptPoint);
        
                Gizmos.color = Color.blue;
                Gizmos.DrawLine(transform.position, _adjustedInterceptPoint);
            }
            else
            {
                Gizmos.color = Color.green;
                Gizmos.DrawLine(transform.position, _interceptPoint);
            }
        }

        /// <summary>
        /// Inspector-tunable avoidance and debug values. collisionAvoidanceStep is the slide
        /// distance per avoidance pass, and emergencyRotateMultiplier scales the turn rate whenever
        /// avoidance occurred.
        /// </summary>
        [System.Serializable]
        public class AdvancedSettings
        {
            public bool drawGizmos = false;
            public float collisionAvoidanceStep = 10f;
            public int maxCollisionAvoidanceIterations = 10;
            public float emergencyRotateMultiplier = 10f;
        }
    }
}
