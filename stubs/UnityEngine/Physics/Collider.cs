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
    }

    public partial class SphereCollider : Collider
    {
        /// <summary>
        /// Radius and center have no setter here, unlike Unity's settable ones, so they keep their
        /// initial or serialized values.
        /// </summary>
        [field: SerializeField] public float radius { get; } = 0.5f;
        [field: SerializeField] public Vector3 center { get; }
    }

    public partial class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 size { get; } = Vector3.one;
        [field: SerializeField] public Vector3 center { get; }
    }

    public partial class Collider2D : Behaviour
    {
    }

    public partial class PolygonCollider2D : Collider2D
    {
        [SerializeField] private List<Vector2[]> _paths = new List<Vector2[]>();

        public int pathCount
        {
            get => _paths.Count;
        }

        public Vector2[] GetPath(int index) => (Vector2[])_paths[index].Clone();
    }

    public partial class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : rigidbody != null ? rigidbody.gameObject : null;
    }
}
