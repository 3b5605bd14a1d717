// Stand-in for UnitySteer.Behaviors.SteerForForward (UnitySteer): keeps the vehicle moving ahead at full speed.
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public partial class SteerForForward : Steering
    {
        protected override bool TryGetDesiredVelocity(float deltaTime, out Vector3 desiredVelocity)
        {
            desiredVelocity = Vehicle.Transform.rotation * Vector3.forward * Vehicle.MaxSpeed;
            return true;
        }
    }
}
