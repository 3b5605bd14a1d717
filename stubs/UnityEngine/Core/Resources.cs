// Stand-in for UnityEngine.Resources (Unity engine): no asset files; returns what the Player or tests registered for a path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>();

        public static void Register(string path, Object obj) => s_Registered[path] = obj;

        public static Object Load(string path) => s_Registered.TryGetValue(path, out var obj) && !Object.IsNull(obj) ? obj : null;
        public static Object Load(string path, Type systemTypeInstance) => systemTypeInstance.IsInstanceOfType(Load(path)) ? Load(path) : null;

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest { asset = Load(path, type) };
            // The request is finished before it is returned, whereas Unity's finishes on a later
            // frame.
            request.Complete();
            return request;
        }
    }
}
