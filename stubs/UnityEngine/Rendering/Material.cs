// Stand-in for UnityEngine.Material / MaterialPropertyBlock (Unity rendering): keep the properties the code sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        [SerializeField] private Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source != null)
            {
                shader = source.shader;
                name = source.name;
                renderQueue = source.renderQueue;
                foreach (KeyValuePair<int, object> pair in source._values)
                {
                    _values[pair.Key] = pair.Value is float[] array ? (float[])array.Clone() : pair.Value;
                }
            }
        }

        [field: SerializeField] public Shader shader { get; set; }
        [field: SerializeField] public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        /// <summary>
        /// HasProperty is true here only for a property that was set on this material or copied
        /// from its source, while Unity's reports whether the shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);

        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetInt(int nameID, int value) => _values[nameID] = (float)value;

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;

        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out object v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void SetFloatArray(int nameID, float[] values) => _values[nameID] = values == null ? null : (float[])values.Clone();
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null)
            {
                foreach (KeyValuePair<int, object> pair in other._values)
                {
                    _values[pair.Key] = pair.Value;
                }
            }
        }
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
    }
}
