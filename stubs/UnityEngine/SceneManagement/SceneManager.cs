// Stand-in for UnityEngine.SceneManagement.SceneManager (Unity engine): loaded scenes; the Player's SceneBuilder makes their objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool IsLoaded;
            public bool Unloaded;
        }

        private sealed class PendingOp
        {
            public bool Unload;
            public string Name;
            public int BuildIndex;
            public LoadSceneMode Mode;
            public SceneData Target;
            public AsyncOperation Operation;
        }

        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static readonly Dictionary<int, SceneData> s_All = new Dictionary<int, SceneData>();
        private static readonly List<PendingOp> s_Pending = new List<PendingOp>();
        private static SceneData s_Active;
        private static SceneData s_Building;
        private static SceneData s_DontDestroyOnLoad;
        private static int s_NextHandle;
        internal static double s_LevelLoadTime;

        // Set by the Player: creates the objects of the scene with that name (objects made meanwhile belong to it).
        public static Action<string> SceneBuilder;
        // Scene names in build order (index 0 = "Init"); when empty, any name loads (with build index -1).
        public static List<string> BuildScenes = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Find(int handle)
        {
            return s_All.TryGetValue(handle, out var data) ? data : null;
        }

        // The scene a GameObject made now belongs to: the one being built, else the active one (made on demand).
        internal static int HandleForNewObject()
        {
            if (s_Building != null)
            {
                return s_Building.Handle;
            }
            if (s_Active == null)
            {
                s_Active = NewScene("Untitled", -1);
                s_Active.IsLoaded = true;
                s_Loaded.Add(s_Active);
            }
            return s_Active.Handle;
        }

        private static SceneData NewScene(string name, int buildIndex)
        {
            var data = new SceneData { Handle = ++s_NextHandle, Name = name, BuildIndex = buildIndex };
            s_All[data.Handle] = data;
            return data;
        }

        internal static void MoveToDontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (Object.IsNull(go) || go.m_IsAsset)
            {
                return;
            }
            if (s_DontDestroyOnLoad == null)
            {
                s_DontDestroyOnLoad = NewScene("DontDestroyOnLoad", -1);
                s_DontDestroyOnLoad.IsLoaded = true;
            }
            // Unity only keeps root objects (others get a warning); this stub moves the root of
            // the given object's hierarchy.
            go.m_Transform.root.m_GameObject.m_SceneHandle = s_DontDestroyOnLoad.Handle;
        }

        public static Scene GetActiveScene()
        {
            HandleForNewObject();
            return new Scene(s_Active.Handle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            var data = s_Loaded.Find(s => s.Handle == scene.m_Handle && s.IsLoaded);
            if (data == null)
            {
                return false;
            }
            var old = s_Active;
            s_Active = data;
            if (old != data)
            {
                activeSceneChanged?.Invoke(new Scene(old?.Handle ?? 0), scene);
            }
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            // Unity also matches a scene by its path or by the last part of its build-settings
            // name; this stub needs the exact name.
            var data = s_Loaded.Find(s => s.Name == name);
            return new Scene(data?.Handle ?? 0);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var op = Queue(sceneName, mode);
            // Unity finishes LoadScene in the next frame; outside a frame this stub loads at once,
            // and inside one at the end of that frame.
            if (op != null && !EngineLoop.InFrame)
            {
                ProcessPending();
            }
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => QueueUnload(s_Loaded.Find(s => s.Name == sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => QueueUnload(s_Loaded.Find(s => s.Handle == scene.m_Handle));

        private static string NameOf(int buildIndex) => buildIndex >= 0 && buildIndex < BuildScenes.Count ? BuildScenes[buildIndex] : null;

        private static AsyncOperation Queue(string name, LoadSceneMode mode)
        {
            int index = name == null ? -1 : BuildScenes.IndexOf(name);
            if (name == null || (BuildScenes.Count > 0 && index < 0))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add(new PendingOp { Name = name, BuildIndex = index, Mode = mode, Operation = op });
            return op;
        }

        private static AsyncOperation QueueUnload(SceneData data)
        {
            // Unity refuses to unload the last loaded scene; this stub queues it, and Unload then
            // leaves no active scene until one is made on demand.
            if (data == null || !data.IsLoaded)
            {
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add(new PendingOp { Unload = true, Target = data, Operation = op });
            return op;
        }

        // Runs the queued loads and unloads (the frame loop calls this at the end of each frame).
        internal static void ProcessPending()
        {
            for (int i = 0; i < s_Pending.Count; i++)
            {
                var p = s_Pending[i];
                if (p.Unload)
                {
                    Unload(p.Target);
                }
                else
                {
                    p.Operation.progress = 0.9f;
                    // In Unity a held load also holds back the operations queued after it; here it
                    // stays at 0.9 while later ones still run.
                    if (!p.Operation.allowSceneActivation)
                    {
                        continue;
                    }
                    Load(p);
                }
                s_Pending.RemoveAt(i);
                i--;
                p.Operation.Complete();
                if (!p.Unload)
                {
                    sceneLoaded?.Invoke(new Scene(p.Target.Handle), p.Mode);
                }
            }
        }

        private static void Load(PendingOp p)
        {
            var old = s_Active;
            if (p.Mode == LoadSceneMode.Single)
            {
                foreach (var scene in s_Loaded.ToArray())
                {
                    Unload(scene);
                }
            }
            var data = NewScene(p.Name, p.BuildIndex);
            p.Target = data;
            s_Loaded.Add(data);
            if (p.Mode == LoadSceneMode.Single || s_Active == null)
            {
                s_Active = data;
                s_LevelLoadTime = Time.s_Time;
            }
            var previous = s_Building;
            s_Building = data;
            try
            {
                SceneBuilder?.Invoke(p.Name);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_Building = previous;
            }
            data.IsLoaded = true;
            if (s_Active != old)
            {
                activeSceneChanged?.Invoke(new Scene(old?.Handle ?? 0), new Scene(s_Active.Handle));
            }
        }

        private static void Unload(SceneData data)
        {
            if (!s_Loaded.Contains(data))
            {
                return;
            }
            foreach (var root in new Scene(data.Handle).GetRootGameObjects())
            {
                EngineLoop.DestroyGameObject(root);
            }
            data.IsLoaded = false;
            data.Unloaded = true;
            s_Loaded.Remove(data);
            if (s_Active == data)
            {
                s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : null;
            }
            sceneUnloaded?.Invoke(new Scene(data.Handle));
        }

        internal static void Reset()
        {
            s_Loaded.Clear();
            s_All.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_Building = null;
            s_DontDestroyOnLoad = null;
            s_LevelLoadTime = 0;
        }
    }
}
