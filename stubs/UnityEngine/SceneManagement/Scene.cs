// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine): a handle to a scene the SceneManager keeps.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        private SceneManager.SceneData Data => SceneManager.Find(m_Handle);
        public string name => Data?.Name;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.IsLoaded ?? false;
        public bool IsValid() => Data != null && !Data.Unloaded;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            // A zero handle gives an empty list here, while Unity throws an ArgumentException for
            // an invalid scene.
            if (m_Handle == 0)
            {
                return;
            }
            foreach (var go in EngineLoop.s_GameObjects)
            {
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null && go.m_SceneHandle == m_Handle)
                {
                    rootGameObjects.Add(go);
                }
            }
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}
