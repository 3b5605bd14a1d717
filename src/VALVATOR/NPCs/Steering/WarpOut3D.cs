/*
 * Before starting the shared warp-out timeline, picks where the ship steers: straight ahead if it
 * was moving or attacking, otherwise directly away from the world origin.
 */
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
    public class WarpOut3D : WarpOutBase
    {
        /// <summary>
        /// This is used to enable or disable steering before vehicle.CanMove
        /// </summary>
        protected override void UpdateSteeringForCurrentState()
        {
            steerForPoint.enabled = CanMove();
        }

        internal override void WarpOut(Vehicle vehicle, int objectId)
        {
            var towardsDestination = transform.position + transform.forward * 100000f;
            // The normalized position points from the origin to the ship; a ship exactly at the
            // origin gets a zero vector, so this target becomes the origin itself.
            var awayFromOriginShortest = transform.position.normalized * 100000f;

            if (npcMotion.PreviousMotionState == CoreTypes.CharacterMotionStateEnum.Moving ||
                npcMotion.PreviousMotionState == CoreTypes.CharacterMotionStateEnum.Attacking)
            {
                steerForPoint.TargetPoint = towardsDestination;
            }
            else
            {
                steerForPoint.TargetPoint = awayFromOriginShortest;
            }
            
            // The base call runs after TargetPoint is set, so steering is enabled with the chosen
            // target already in place.
            base.WarpOut(vehicle, objectId);
        }
    }
}
