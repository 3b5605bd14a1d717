// Stand-in for UnityEngine.Collider and kin (Unity physics): shapes that keep their settings; no contacts are computed.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public partial class SphereCollider : Collider
    {
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public Vector3 center { get; set; }
    }

    public partial class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        [field: SerializeField] public Vector3 center { get; set; }
    }

    public partial class Collider2D : Behaviour
    {
        [field: SerializeField] public bool isTrigger { get; set; }
        [field: SerializeField] public Vector2 offset { get; set; }
    }

    public partial class PolygonCollider2D : Collider2D
    {
        [SerializeField] private List<Vector2[]> _paths = new List<Vector2[]>();

        public int pathCount
        {
            get => _paths.Count;
            set
            {
                while (_paths.Count < value)
                {
                    _paths.Add(new Vector2[0]);
                }
                if (_paths.Count > value)
                {
                    _paths.RemoveRange(value, _paths.Count - value);
                }
            }
        }

        public Vector2[] points
        {
            get => _paths.Count > 0 ? (Vector2[])_paths[0].Clone() : new Vector2[0];
            set
            {
                pathCount = 1;
                _paths[0] = value == null ? new Vector2[0] : (Vector2[])value.Clone();
            }
        }

        public Vector2[] GetPath(int index) => (Vector2[])_paths[index].Clone();

        public void SetPath(int index, Vector2[] points)
        {
            if (index >= _paths.Count)
            {
                pathCount = index + 1;
            }
            _paths[index] = points == null ? new Vector2[0] : (Vector2[])points.Clone();
        }
    }

    public partial class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : rigidbody != null ? rigidbody.gameObject : null;
        public Transform transform => gameObject != null ? gameObject.transform : null;
    }
}
