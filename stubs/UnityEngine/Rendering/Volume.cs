// Stand-in for UnityEngine.Rendering volumes (Unity SRP core): profiles hold components whose parameters keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public partial class VolumeParameter<T>
    {
        [SerializeField] private T _value;

        public VolumeParameter()
        {
        }

        public VolumeParameter(T value, bool overrideState)
        {
            _value = value;
            this.overrideState = overrideState;
        }

        [field: SerializeField] public bool overrideState { get; set; }

        public virtual T value
        {
            get => _value;
            set => _value = value;
        }
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        [field: SerializeField] public float min { get; set; }
        [field: SerializeField] public float max { get; set; }

        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Clamp(value, min, max);
        }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        [field: SerializeField] public float min { get; set; }

        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Max(value, min);
        }
    }

    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public partial class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
            {
                // Unity matches only a component whose exact type is T; `is T` here also accepts
                // subclasses, and this affects Has and Add too.
                if (c is T match)
                {
                    component = match;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>())
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            // Unity's Add also sets every parameter's overrideState to `overrides`; this stub
            // ignores that argument.
            T component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}
