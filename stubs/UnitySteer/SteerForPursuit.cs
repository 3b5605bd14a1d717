// Stand-in for UnitySteer.Behaviors.SteerForPursuit (UnitySteer): chases a moving quarry by aiming where it will be, stopping at AcceptableDistance.
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public partial class SteerForPursuit : Steering
    {
        [SerializeField] private DetectableObject quarry;
        [SerializeField] private float acceptableDistance;
        [SerializeField] private float maxPredictionTime = 5f;

        private Vector3 _lastQuarryPosition;
        private bool _hasLastQuarryPosition;

        public DetectableObject Quarry
        {
            get => quarry;
            set
            {
                if (value != quarry)
                {
                    ReportedArrival = false;
                    _hasLastQuarryPosition = false;
                }
                quarry = value;
            }
        }

        public float AcceptableDistance
        {
            get => acceptableDistance;
            set => acceptableDistance = Mathf.Max(0f, value);
        }

        protected override bool TryGetDesiredVelocity(float deltaTime, out Vector3 desiredVelocity)
        {
            desiredVelocity = Vector3.zero;
            if (quarry == null)
            {
                _hasLastQuarryPosition = false;
                return false;
            }

            Vector3 quarryPosition = quarry.Position;
            Vector3 quarryVelocity = QuarryVelocity(quarryPosition, deltaTime);
            float distance = Vector3.Distance(quarryPosition, Vehicle.Position);
            float arrivalDistance = Mathf.Max(acceptableDistance, Vehicle.ArrivalRadius);
            if (distance <= arrivalDistance)
            {
                // Close enough: keep pace with the quarry.
                desiredVelocity = quarryVelocity;
                ReportArrival();
                return true;
            }
            ReportedArrival = false;

            // Aim where the quarry will be when the vehicle gets there (at most MaxPredictionTime ahead),
            // closing in at a speed from which it can still stop inside the acceptable distance.
            float predictionTime = Mathf.Min(maxPredictionTime, distance / Mathf.Max(Vehicle.MaxSpeed, 0.0001f));
            Vector3 toPredicted = quarryPosition + quarryVelocity * predictionTime - Vehicle.Position;
            float predictedDistance = toPredicted.magnitude;
            if (predictedDistance > 0.0001f)
            {
                desiredVelocity = toPredicted / predictedDistance * Vehicle.ArrivalSpeed(distance - arrivalDistance * 0.5f);
            }
            desiredVelocity += quarryVelocity;
            return true;
        }

        private Vector3 QuarryVelocity(Vector3 quarryPosition, float deltaTime)
        {
            Vector3 velocity;
            if (quarry is Vehicle vehicle)
            {
                velocity = vehicle.Velocity;
            }
            else
            {
                velocity = _hasLastQuarryPosition ? (quarryPosition - _lastQuarryPosition) / deltaTime : Vector3.zero;
            }
            _lastQuarryPosition = quarryPosition;
            _hasLastQuarryPosition = true;
            return velocity;
        }
    }
}
