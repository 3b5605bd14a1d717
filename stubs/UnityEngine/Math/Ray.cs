// Stand-in for UnityEngine.Ray (Unity engine): an origin and a normalized direction.
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    [Serializable]
    public partial struct Ray
    {
        [SerializeField, JsonProperty("origin")] private Vector3 m_Origin;
        [SerializeField, JsonProperty("direction")] private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        [JsonIgnore]
        public Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        [JsonIgnore]
        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
    }
}
