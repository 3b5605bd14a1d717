// Stand-in for UnityEngine.AnimationCurve and Keyframe (Unity engine): a curve of keys evaluated with Hermite interpolation (clamped outside the keys).
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    [Serializable]
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
    }

    [Serializable]
    public partial class AnimationCurve
    {
        [SerializeField, JsonProperty("keys")] private Keyframe[] _keys;

        public AnimationCurve() { _keys = new Keyframe[0]; }

        public float Evaluate(float time)
        {
            if (_keys == null || _keys.Length == 0)
            {
                return 0f;
            }
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }
            Keyframe last = _keys[_keys.Length - 1];
            if (time >= last.time)
            {
                return last.value;
            }
            int i = 1;
            while (_keys[i].time < time)
            {
                i++;
            }
            Keyframe k0 = _keys[i - 1];
            Keyframe k1 = _keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            float t = (time - k0.time) / dt;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            // Plain Hermite from the tangents alone, whereas Unity also applies keyframe weights
            // in weighted mode, which this stub has no fields for.
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }
    }
}
