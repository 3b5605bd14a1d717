// Stand-in for UnitySteer.Behaviors.DetectableObject (UnitySteer): an object that steering can aim at, with the Transform it stands for.
using UnityEngine;

namespace UnitySteer.Behaviors
{
    public partial class DetectableObject : MonoBehaviour
    {
        private Transform _movedTransform;

        // The transform that represents this object in the world (a vehicle points it at the body it moves).
        public Transform Transform
        {
            get => _movedTransform != null ? _movedTransform : transform;
            protected set => _movedTransform = value;
        }

        public Vector3 Position => Transform.position;
    }
}
