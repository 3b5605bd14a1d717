// Stand-in for UnityEngine.Animator (Unity animation): no animation; keeps the parameters and the state the code sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        [SerializeField] private Dictionary<int, object> _parameters = new Dictionary<int, object>();

        public static int StringToHash(string name) => Shader.PropertyToID("Animator:" + name);

        public void SetInteger(int id, int value) => _parameters[id] = value;

        // Triggers are bool parameters that stay set until reset (nothing consumes them here).
        public void SetTrigger(int id) => _parameters[id] = true;
    }
}
