// Stand-in for UnityEngine.Gradient, GradientColorKey, GradientAlphaKey, GradientMode (Unity engine): colour keys and alpha keys evaluated over 0..1.
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2,
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        [SerializeField, JsonProperty("colorKeys")] private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField, JsonProperty("alphaKeys")] private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        [SerializeField, JsonProperty("mode")] private GradientMode _mode = GradientMode.Blend;

        [JsonIgnore]
        public GradientMode mode
        {
            get => _mode;
            set => _mode = value;
        }

        [JsonIgnore]
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set
            {
                // No limit on the key count here, whereas Unity allows at most eight colour keys
                // and eight alpha keys.
                _colorKeys = value == null ? new GradientColorKey[0] : (GradientColorKey[])value.Clone();
                Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        [JsonIgnore]
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set
            {
                _alphaKeys = value == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])value.Clone();
                Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        private Color EvaluateColor(float time)
        {
            if (_colorKeys.Length == 0)
            {
                return Color.white;
            }
            if (time <= _colorKeys[0].time)
            {
                return _colorKeys[0].color;
            }
            for (int i = 1; i < _colorKeys.Length; i++)
            {
                GradientColorKey k1 = _colorKeys[i];
                if (time <= k1.time)
                {
                    GradientColorKey k0 = _colorKeys[i - 1];
                    // Any mode other than Fixed, PerceptualBlend included, falls through to linear
                    // blending, whereas Unity blends PerceptualBlend in a perceptual colour space,
                    // so its midpoints differ.
                    if (mode == GradientMode.Fixed)
                    {
                        return k1.color;
                    }
                    float span = k1.time - k0.time;
                    return Color.Lerp(k0.color, k1.color, span > 0f ? (time - k0.time) / span : 1f);
                }
            }
            return _colorKeys[_colorKeys.Length - 1].color;
        }

        private float EvaluateAlpha(float time)
        {
            if (_alphaKeys.Length == 0)
            {
                return 1f;
            }
            if (time <= _alphaKeys[0].time)
            {
                return _alphaKeys[0].alpha;
            }
            for (int i = 1; i < _alphaKeys.Length; i++)
            {
                GradientAlphaKey k1 = _alphaKeys[i];
                if (time <= k1.time)
                {
                    GradientAlphaKey k0 = _alphaKeys[i - 1];
                    if (mode == GradientMode.Fixed)
                    {
                        return k1.alpha;
                    }
                    float span = k1.time - k0.time;
                    return Mathf.Lerp(k0.alpha, k1.alpha, span > 0f ? (time - k0.time) / span : 1f);
                }
            }
            return _alphaKeys[_alphaKeys.Length - 1].alpha;
        }
    }
}
