/*
 * Drives an NPC's departure: steering toward a point is enabled, then a timed sequence first
 * raises the vehicle's speed and force limits and later deletes the character through a cue. The
 * original limits are saved when warp-out starts so Stop can restore them if it is cancelled.
 * Subclasses override WarpOut to set the steering target before calling this base.
 */
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using PrimeTween;
using UnityEngine;
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
    public class WarpOutBase : MotionControlBase
    {
        [SerializeField] protected NpcMotion npcMotion;
        [SerializeField] private float warpSpeed = 10000f;
        [SerializeField] private float warpDelay = 6f;
        [SerializeField] private float despawnDelay = 10f;

        [Header("Component References")]
        [SerializeField] protected SteerForPoint steerForPoint;

        private float _originalMaxSpeed;
        private float _originalMaxForce;
        private Vehicle _vehicle;
        private bool _warpingOut;
        private int _objectId;

        private Sequence _sequence;

        internal virtual void WarpOut(Vehicle vehicle, int objectId)
        {
            gameObject.SetActive(true);

            Active = true;

            _vehicle = vehicle;
            _objectId = objectId;

            if (_vehicle == null)
            {
                Debug.LogError("[WarpOutBase] WarpOut: Vehicle is null.");
                return;
            }

            _warpingOut = true;

            // Saved before any change so Stop can put the vehicle back exactly as it was.
            _originalMaxSpeed = _vehicle.MaxSpeed;
            _originalMaxForce = _vehicle.MaxForce;

            steerForPoint.enabled = true;

            // Stops any earlier sequence so a repeated WarpOut does not leave two timelines
            // running.
            _sequence.Stop();

            // With the defaults, the warp boost fires at 6 s and the despawn at 16 s after
            // WarpOut.
            _sequence = Sequence.Create()
                .Chain(Tween.Delay(warpDelay).OnComplete(WarpSpeed))
                .Chain(Tween.Delay(despawnDelay).OnComplete(Despawn))
                .OnComplete(() => _warpingOut = false);
        }

        private void WarpSpeed()
        {
            // Stop clears _warpingOut, so a callback that still fires after cancellation does
            // nothing.
            if (!_warpingOut)
            {
                return;
            }

            // Retargets straight ahead at boost time, replacing any target a subclass set, such as
            // the away-from-origin point.
            var towardsDestination = transform.position + transform.forward * 100000f;
            steerForPoint.TargetPoint = towardsDestination;
                
            var mult = 1f;

            // If the object is huge, make it speedier.
            if (npcMotion?.SpawnedObject?.CharacterState.Size >= 100)
            {
                mult *= 2f;
            }

            _vehicle.MaxSpeed = warpSpeed * mult;
            _vehicle.MaxForce = warpSpeed * mult;
        }

        private void Despawn()
        {
            if (!_warpingOut)
            {
                return;
            }

            Cue.CreateAndExecute("Stage.DeleteCharacter", new EmptyCue(), _objectId);
        }

        internal override void Stop()
        {
            base.Stop();

            // The limits are restored only while a warp-out is active; once the sequence has
            // completed, Stop leaves the vehicle as it is.
            if (!_warpingOut)
            {
                return;
            }
            
            _sequence.Stop();
            
            _warpingOut = false;

            if (_vehicle == null)
            {
                Debug.LogError("[WarpOutBase] Stop: Vehicle is null.");
                return;
            }

            _vehicle.MaxSpeed = _originalMaxSpeed;
            _vehicle.MaxForce = _originalMaxForce;
        }
    }
}
