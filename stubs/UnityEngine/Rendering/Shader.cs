// Stand-in for UnityEngine.Shader (Unity rendering): named shaders and stable property ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name ?? string.Empty, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name ?? string.Empty] = id;
                }
                return id;
            }
        }

        /// <summary>
        /// Unity returns null for a name that matches no shader; this stub makes and caches a
        /// shader for any non-empty name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Found)
            {
                if (!Found.TryGetValue(name, out Shader shader))
                {
                    shader = new Shader { name = name };
                    Found[name] = shader;
                }
                return shader;
            }
        }
    }
}
