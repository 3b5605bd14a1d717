// Stand-in for UnitySteer.Behaviors.AutonomousVehicle (UnitySteer): each frame turns toward the velocity its steerings want (within TurnTime), speeds up or brakes within MaxForce, and moves the body it drives.
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public partial class AutonomousVehicle : Vehicle
    {
        [SerializeField] private float turnTime = 0.25f;

        private Rigidbody _rigidbody;

        // Time constant of turning toward the wanted heading (0 turns at once).
        public float TurnTime
        {
            get => turnTime;
            set => turnTime = Mathf.Max(0f, value);
        }

        // The vehicle moves the given transform (the character's root) instead of its own.
        public void Initialize(Transform movedTransform, Rigidbody body)
        {
            Transform = movedTransform;
            _rigidbody = body;
        }

        private void Update()
        {
            Step(Time.deltaTime);
        }

        private void Step(float deltaTime)
        {
            if (!CanMove)
            {
                Velocity = Vector3.zero;
                return;
            }
            if (deltaTime <= 0f)
            {
                return;
            }

            Transform body = Transform;
            Vector3 heading = body.rotation * Vector3.forward;
            float targetSpeed = 0f;
            if (CalculateDesiredVelocity(deltaTime, out Vector3 desired))
            {
                float desiredSpeed = desired.magnitude;
                if (desiredSpeed > 0.0001f)
                {
                    Quaternion current = body.rotation;
                    Quaternion look = Quaternion.LookRotation(desired, current * Vector3.up);
                    body.rotation = TurnTime > 0f ? Quaternion.Slerp(current, look, deltaTime / TurnTime) : look;
                    heading = body.rotation * Vector3.forward;
                    // Only the part of the wanted velocity along the heading is driven: a vehicle turns before it speeds up.
                    targetSpeed = desiredSpeed * Mathf.Max(0f, Vector3.Dot(heading, desired / desiredSpeed));
                }
            }

            float speed = Mathf.MoveTowards(Speed, targetSpeed, MaxForce * deltaTime);
            Velocity = heading * speed;
            body.position += Velocity * deltaTime;
        }
    }
}
