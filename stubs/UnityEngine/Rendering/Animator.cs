// Stand-in for UnityEngine.Animator (Unity animation): no animation; keeps the parameters and the state the code sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        [SerializeField] private Dictionary<int, object> _parameters = new Dictionary<int, object>();

        [field: SerializeField] public float speed { get; set; } = 1f;
        [field: SerializeField] public bool applyRootMotion { get; set; }
        internal int CurrentStateHash { get; private set; }

        public static int StringToHash(string name) => Shader.PropertyToID("Animator:" + name);

        public void SetBool(int id, bool value) => _parameters[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(int id) => _parameters.TryGetValue(id, out object v) && v is bool b && b;
        public bool GetBool(string name) => GetBool(StringToHash(name));

        public void SetFloat(int id, float value) => _parameters[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public float GetFloat(int id) => _parameters.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));

        public void SetInteger(int id, int value) => _parameters[id] = value;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public int GetInteger(int id) => _parameters.TryGetValue(id, out object v) && v is int i ? i : 0;
        public int GetInteger(string name) => GetInteger(StringToHash(name));

        // Triggers are bool parameters that stay set until reset (nothing consumes them here).
        public void SetTrigger(int id) => _parameters[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _parameters[id] = false;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

        public void Play(int stateNameHash) => CurrentStateHash = stateNameHash;
        public void Play(string stateName) => Play(StringToHash(stateName));
        public void Play(string stateName, int layer) => Play(stateName);
    }
}
