// Stand-in for UnityEngine.Rigidbody (Unity physics): a simple integrator; Physics.Simulate moves the transform by the velocity.
// MovePosition/MoveRotation move a body that is not kinematic at once (as setting its position does); a kinematic one at the next step.
using System.Collections.Generic;

namespace UnityEngine
{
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
        [field: SerializeField] public Vector3 angularVelocity { get; set; }
        [field: SerializeField] public float linearDamping { get; set; }
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        [field: SerializeField] public float mass { get; set; } = 1f;
        /// <summary>
        /// isKinematic has only a getter here, while Unity's can also be set from code.
        /// </summary>
        [field: SerializeField] public bool isKinematic { get; }
        [field: SerializeField] public bool useGravity { get; set; } = true;

        /// <summary>
        /// position and rotation have no setter here, unlike Unity's Rigidbody, whose position and
        /// rotation can be assigned directly.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
        }

        public void MovePosition(Vector3 position)
        {
            if (isKinematic)
            {
                _movePosition = position;
                return;
            }
            transform.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            if (isKinematic)
            {
                _moveRotation = rot;
                return;
            }
            transform.rotation = rot;
        }

        // One physics step: forces -> velocity, damping, velocity -> transform; a kinematic body's MovePosition/MoveRotation land here.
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
