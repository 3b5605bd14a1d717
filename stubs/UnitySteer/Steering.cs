// Stand-in for UnitySteer.Behaviors.Steering (UnitySteer): base of the steering behaviours; each frame it tells its vehicle the velocity it wants, and reports arrival.
using System;
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public abstract partial class Steering : MonoBehaviour
    {
        [SerializeField] private float weight = 1f;

        private Vehicle _vehicle;

        public event Action<Steering> OnArrival;

        public float Weight
        {
            get => weight;
        }

        public Vehicle Vehicle
        {
            get
            {
                if (_vehicle == null)
                {
                    _vehicle = GetComponentInParent<Vehicle>(true);
                }
                return _vehicle;
            }
            internal set => _vehicle = value;
        }

        // The last steering force: the wanted velocity minus the vehicle's velocity.
        public Vector3 Force { get; private set; }

        public bool ReportedArrival { get; protected set; }

        internal bool Compute(float deltaTime, out Vector3 desiredVelocity)
        {
            desiredVelocity = Vector3.zero;
            if (Vehicle == null || !TryGetDesiredVelocity(deltaTime, out desiredVelocity))
            {
                Force = Vector3.zero;
                return false;
            }
            Force = desiredVelocity - Vehicle.Velocity;
            return true;
        }

        // False when the behaviour has nothing to steer toward.
        protected abstract bool TryGetDesiredVelocity(float deltaTime, out Vector3 desiredVelocity);

        protected void ReportArrival()
        {
            if (ReportedArrival)
            {
                return;
            }
            ReportedArrival = true;
            OnArrival?.Invoke(this);
        }
    }
}
