// Stand-in for UnitySteer.Behaviors.Vehicle (UnitySteer): a detectable object with speed and force limits that sums its steering behaviours.
using System.Collections.Generic;
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public partial class Vehicle : DetectableObject
    {
        [SerializeField] private float maxSpeed = 1f;
        [SerializeField] private float maxForce = 10f;
        [SerializeField] private float arrivalRadius = 1f;
        [SerializeField] private bool canMove = true;

        private Steering[] _steerings;

        public float MaxSpeed
        {
            get => maxSpeed;
            set => maxSpeed = Mathf.Max(0f, value);
        }

        // Largest change of speed per second (acceleration and braking).
        public float MaxForce
        {
            get => maxForce;
            set => maxForce = Mathf.Max(0f, value);
        }

        // Distance to a target point within which the vehicle counts as arrived.
        public float ArrivalRadius
        {
            get => arrivalRadius;
        }

        public bool CanMove
        {
            get => canMove;
            set => canMove = value;
        }

        public Vector3 Velocity { get; protected set; }

        public float Speed => Velocity.magnitude;

        public Steering[] Steerings
        {
            get
            {
                if (_steerings == null)
                {
                    InitializeSteeringComponents();
                }
                return _steerings;
            }
        }

        // Collects the steering behaviours below this vehicle (also on inactive objects: they join when activated).
        public void InitializeSteeringComponents()
        {
            _steerings = GetComponentsInChildren<Steering>(true);
            foreach (Steering steering in _steerings)
            {
                steering.Vehicle = this;
            }
        }

        // Speed from which the vehicle can still stop within the given distance at full force.
        public float ArrivalSpeed(float distance)
        {
            return Mathf.Min(MaxSpeed, Mathf.Sqrt(2f * MaxForce * Mathf.Max(0f, distance)));
        }

        // Weighted mean of the velocities that the active steerings want; false when none is active.
        protected bool CalculateDesiredVelocity(float deltaTime, out Vector3 desiredVelocity)
        {
            desiredVelocity = Vector3.zero;
            float totalWeight = 0f;
            List<Steering> active = new List<Steering>();
            foreach (Steering steering in Steerings)
            {
                if (steering != null && steering.isActiveAndEnabled)
                {
                    active.Add(steering);
                }
            }
            foreach (Steering steering in active)
            {
                if (steering.Compute(deltaTime, out Vector3 desired))
                {
                    desiredVelocity += desired * steering.Weight;
                    totalWeight += steering.Weight;
                }
            }
            if (totalWeight <= 0f)
            {
                return false;
            }
            desiredVelocity = Vector3.ClampMagnitude(desiredVelocity / totalWeight, MaxSpeed);
            return true;
        }
    }
}
