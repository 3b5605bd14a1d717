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

        public Bounds bounds
        {
            // Unity gives the world-space box around the rotated mesh; this stub centres
            // localBounds' size, scaled by lossyScale, on the transform position, so rotation and
            // the localBounds centre are ignored.
            get => new Bounds(transform.position, Vector3.Scale(localBounds.size, transform.lossyScale));
        }

        [field: SerializeField] public Bounds localBounds { get; } = new Bounds(Vector3.zero, Vector3.one);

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

        // As in Unity, reading material(s) gives this renderer its own copies.
        public Material material
        {
            get
            {
                InstanceMaterials();
                return sharedMaterial;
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

    public partial class LineRenderer : Renderer
    {
        [SerializeField] private List<Vector3> _positions = new List<Vector3> { Vector3.zero, Vector3.zero };

        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public partial class TrailRenderer : Renderer
    {
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public bool emitting { get; set; } = true;
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();

        /// <summary>
        /// Unity removes every point of the trail here; this stub keeps no points, so it does
        /// nothing.
        /// </summary>
        public void Clear()
        {
        }
    }
}
