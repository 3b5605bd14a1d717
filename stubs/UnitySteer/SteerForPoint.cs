// Stand-in for UnitySteer.Behaviors.SteerForPoint (UnitySteer): seeks a point, slowing down to stop on it, and reports arrival.
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public partial class SteerForPoint : Steering
    {
        [SerializeField] private Vector3 targetPoint;

        public Vector3 TargetPoint
        {
            get => targetPoint;
            set
            {
                if (value != targetPoint)
                {
                    ReportedArrival = false;
                }
                targetPoint = value;
            }
        }

        protected override bool TryGetDesiredVelocity(float deltaTime, out Vector3 desiredVelocity)
        {
            Vector3 toTarget = targetPoint - Vehicle.Position;
            float distance = toTarget.magnitude;
            if (distance <= Vehicle.ArrivalRadius)
            {
                desiredVelocity = Vector3.zero;
                ReportArrival();
                return true;
            }
            ReportedArrival = false;
            desiredVelocity = toTarget / distance * Vehicle.ArrivalSpeed(distance - Vehicle.ArrivalRadius * 0.5f);
            return true;
        }
    }
}
