using System;
using VALVATOR.CoreTypes;
using VALVATOR.Setup;
using VALVATOR.NPCs.Spawning;
using EditorAttributes;
using UnityEngine;
using UnitySteer.Behaviors;
using UnityUtilities;

namespace VALVATOR.NPCs.Steering
{
    /// <summary>
    /// Manages the behaviour regarding towing, which happens when the player is close to the AI ship (see <see cref="NpcMotion"/>).
    /// </summary>
    public class TowHandler : MonoBehaviour
    {
        [SerializeField] private NpcMotion npcMotion;
        [SerializeField] private float acceptableDistance;
        [SerializeField] private float towDistancePercentPerSecond = 0.2f;
        [SerializeField] private Vector2 maxTowSpeedRange = new Vector2(50, 10);
        [SerializeField] private Vector2 sizeRange = new Vector2(5f, 300f);
        
        [Space(10f)]
        [SerializeField, ReadOnly] private bool beingTowed;
        [SerializeField, ReadOnly] private SpawnedObject towingObject;
        [SerializeField, ReadOnly] private float ownRadius;
        [SerializeField, ReadOnly] private float towingObjectRadius;
        [SerializeField, ReadOnly] private float towingDistance;
        
        private DetectableObject _ownDetectableObject;
        private Transform _ownBaseTransform;

        private float _maxTowSpeed = 50f;
        private Vector3 _towingDestination;
        
        #region MonoBehaviour

        private void Update()
        {
            if (!beingTowed)
            {
                return;
            }

            if (!TimeState.TimeRunning)
            {
                return;
            }

            if (towingObject == null)
            {
                return;
            }

            if (_ownBaseTransform == null)
            {
                return;
            }

            var towingPos = towingObject.transform.position;
            var towingDir = (towingPos - _ownBaseTransform.position).normalized;

            _towingDestination = towingPos - towingDir * towingDistance;

            _ownBaseTransform.position = EasedLerpVector3Capped(_ownBaseTransform.position, _towingDestination, towDistancePercentPerSecond, _maxTowSpeed, Time.deltaTime);
        }

        #endregion

        /// <param name="newBeingTowed">True if the player is close.</param>
        /// <param name="newTowingObject">The player or the clone party's ship.</param>
        internal void SetTowed(bool newBeingTowed, SpawnedObject newTowingObject)
        {
            beingTowed = newBeingTowed;
            towingObject = newTowingObject;

            SetUpTowing();

            if (beingTowed)
            {
                OnBeingTowedEvent?.Invoke(newTowingObject);
            }
        }

        private void SetUpTowing()
        {
            // Return early if the towing is being reset.
            if (!beingTowed)
            {
                return;
            }

            if (towingObject == null)
            {
                return;
            }
            
            if (npcMotion == null || npcMotion.SpawnedObject == null)
            {
                return;
            }

            // Calc the max tow speed.
            var ownSize = npcMotion.SpawnedObject.CharacterState?.Size ?? sizeRange.x;
            _maxTowSpeed = MathHelper.MapClamped(ownSize, sizeRange.x, sizeRange.y, maxTowSpeedRange.x, maxTowSpeedRange.y);

            // Get own AI object.
            if (_ownDetectableObject == null)
            {
                _ownDetectableObject = GetComponentInParent<DetectableObject>();
            }

            // Set own AI radius.
            ownRadius = SteeringHelpers.CalculateObjectRadius(_ownDetectableObject.Transform);

            // Get own root object Transform.
            if (_ownBaseTransform == null)
            {
                _ownBaseTransform = npcMotion.SpawnedObject.transform;
            }
            
            // Set the towed object radius.
            towingObjectRadius = SteeringHelpers.CalculateObjectRadius(towingObject.transform);

            towingDistance = acceptableDistance + ownRadius + towingObjectRadius;
        }

        /// <param name="current">The moving object's current position.</param>
        /// <param name="target">The moving object's desired position.</param>
        /// <param name="percentPerSecond">Percentage of the distance between current and target to close per second.</param>
        /// <param name="maxSpeed">A cap for the speed.</param>
        /// <param name="deltaTime">Usually Unity's Time.deltaTime.</param>
        private static Vector3 EasedLerpVector3Capped(Vector3 current, Vector3 target, float percentPerSecond, float maxSpeed, float deltaTime)
        {
            var percentToClose = MathHelper.EasedLerpFactor(percentPerSecond, deltaTime);
            var lerpVector3 = Vector3.Lerp(current, target, percentToClose);
            var maxMovement = maxSpeed * deltaTime;
            var vector3Capped = Vector3.MoveTowards(current, lerpVector3, maxMovement);

            return vector3Capped;
        }

        #region Events

        public event Action<SpawnedObject> OnBeingTowedEvent;

        #endregion

        #region Editor only

#if UNITY_EDITOR

        private void OnDrawGizmosSelected()
        {
            if (!beingTowed)
            {
                return;
            }

            if (towingObject == null)
            {
                return;
            }

            Gizmos.color = Color.red;
            Gizmos.DrawSphere(_towingDestination, 3f);
        }

#endif

        #endregion
    }
}
