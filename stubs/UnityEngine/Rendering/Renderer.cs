// Stand-in for UnityEngine.Renderer and its kinds (Unity rendering): no drawing; keeps materials, enabled state and bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        [SerializeField] private Material[] _sharedMaterials = new Material[0];
        private bool _instanced;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        [field: SerializeField] public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public string sortingLayerName { get; set; } = "Default";

        public Bounds bounds
        {
            get => new Bounds(transform.position, Vector3.Scale(localBounds.size, transform.lossyScale));
        }

        [field: SerializeField] public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set
            {
                if (_sharedMaterials.Length == 0)
                {
                    _sharedMaterials = new Material[1];
                }
                _sharedMaterials[0] = value;
                _instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set
            {
                _sharedMaterials = value == null ? new Material[0] : (Material[])value.Clone();
                _instanced = false;
            }
        }

        // As in Unity, reading material(s) gives this renderer its own copies.
        public Material material
        {
            get
            {
                InstanceMaterials();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                InstanceMaterials();
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                _instanced = true;
            }
        }

        private void InstanceMaterials()
        {
            if (_instanced)
            {
                return;
            }
            if (_sharedMaterials.Length == 0)
            {
                _sharedMaterials = new[] { new Material((Shader)null) { name = "Default-Material" } };
            }
            for (int i = 0; i < _sharedMaterials.Length; i++)
            {
                if (_sharedMaterials[i] != null)
                {
                    _sharedMaterials[i] = new Material(_sharedMaterials[i]) { name = _sharedMaterials[i].name + " (Instance)" };
                }
            }
            _instanced = true;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties?.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
    }

    public partial class LineRenderer : Renderer
    {
        [SerializeField] private List<Vector3> _positions = new List<Vector3> { Vector3.zero, Vector3.zero };

        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => _positions.Count;
            set
            {
                while (_positions.Count < value)
                {
                    _positions.Add(Vector3.zero);
                }
                if (_positions.Count > value)
                {
                    _positions.RemoveRange(value, _positions.Count - value);
                }
            }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Count; i++)
            {
                _positions[i] = positions[i];
            }
        }
    }

    public partial class TrailRenderer : Renderer
    {
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public bool emitting { get; set; } = true;
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();

        public void Clear()
        {
        }
    }
}
