// Stand-in for UnityEngine.Rigidbody (Unity physics): a simple integrator; Physics.Simulate moves the transform by the velocity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        private Vector3? _movePosition;
        private Quaternion? _moveRotation;
        private Vector3 _force;
        private Vector3 _torque;

        public Rigidbody()
        {
            lock (All)
            {
                All.Add(this);
            }
        }

        [field: SerializeField] public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        [field: SerializeField] public Vector3 angularVelocity { get; set; }
        [field: SerializeField] public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public bool detectCollisions { get; set; } = true;
        [field: SerializeField] public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MovePosition(Vector3 position) => _movePosition = position;
        public void MoveRotation(Quaternion rot) => _moveRotation = rot;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force:
                    _force += force / Mathf.Max(mass, 1e-7f);
                    break;
                case ForceMode.Acceleration:
                    _force += force;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / Mathf.Max(mass, 1e-7f);
                    break;
                case ForceMode.VelocityChange:
                    linearVelocity += force;
                    break;
            }
        }

        public void AddRelativeForce(Vector3 force) => AddForce(transform.rotation * force, ForceMode.Force);
        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.rotation * force, mode);

        // Torque as angular acceleration (unit inertia tensor scaled by mass).
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force:
                    _torque += torque / Mathf.Max(mass, 1e-7f);
                    break;
                case ForceMode.Acceleration:
                    _torque += torque;
                    break;
                case ForceMode.Impulse:
                    angularVelocity += torque / Mathf.Max(mass, 1e-7f);
                    break;
                case ForceMode.VelocityChange:
                    angularVelocity += torque;
                    break;
            }
        }

        public void AddRelativeTorque(Vector3 torque) => AddTorque(transform.rotation * torque, ForceMode.Force);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.rotation * torque, mode);

        public void Sleep()
        {
            linearVelocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
        }

        // One physics step: forces -> velocity, damping, velocity -> transform; MovePosition/MoveRotation land here.
        internal void Step(float dt)
        {
            if (_movePosition.HasValue)
            {
                transform.position = _movePosition.Value;
                _movePosition = null;
            }
            if (_moveRotation.HasValue)
            {
                transform.rotation = _moveRotation.Value;
                _moveRotation = null;
            }
            if (isKinematic)
            {
                _force = Vector3.zero;
                _torque = Vector3.zero;
                return;
            }
            Vector3 gravity = useGravity ? Physics.gravity : Vector3.zero;
            linearVelocity += (_force + gravity) * dt;
            angularVelocity += _torque * dt;
            _force = Vector3.zero;
            _torque = Vector3.zero;
            linearVelocity *= 1f / (1f + dt * linearDamping);
            angularVelocity *= 1f / (1f + dt * angularDamping);
            transform.position += linearVelocity * dt;
            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0f)
            {
                transform.rotation = Quaternion.AngleAxis(angle, angularVelocity.normalized) * transform.rotation;
            }
        }
    }
}
