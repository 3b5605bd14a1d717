// Stand-in for Unity's player loop: the frame loop that tests and the Player step (Start, FixedUpdate, Update, coroutines, LateUpdate, destroys).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        internal static int s_PrefabBuildDepth;
        private static readonly UnitySynchronizationContext s_Context = new UnitySynchronizationContext();
        private static double s_FixedAccumulator;

        // Raised each frame just before Update and just after LateUpdate (timers of other stand-ins hang on these).
        public static event Action BeforeUpdate;
        public static event Action AfterLateUpdate;
        // Raised at the end of Reset() so other stand-ins can drop their pending work.
        public static event Action AfterReset;

        public static bool QuitRequested { get; set; }
        // When false, AddComponent leaves null serialized references null (the Player sets them itself).
        public static bool AutoFillReferences { get; set; } = true;
        public static bool InFrame { get; private set; }
        public static SynchronizationContext SynchronizationContext => s_Context;

        // Makes the loop's SynchronizationContext current on the calling thread (the loop's thread).
        public static void Install()
        {
            s_Context.m_MainThreadId = Environment.CurrentManagedThreadId;
            System.Threading.SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        public static void Step(int frames = 1)
        {
            Install();
            for (int i = 0; i < frames; i++)
            {
                RunFrame();
            }
        }

        // Steps frames until the condition holds (true) or maxFrames have run (false); between frames waits up to 1 ms for posted work.
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            Install();
            if (condition())
            {
                return true;
            }
            for (int i = 0; i < maxFrames; i++)
            {
                RunFrame();
                if (condition())
                {
                    return true;
                }
                s_Context.WaitForWork(1);
            }
            return false;
        }

        // For tests: destroys every object at once and clears scenes, time, coroutines, invokes and queued callbacks.
        public static void Reset()
        {
            foreach (var go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null)
                {
                    DestroyGameObject(go);
                }
            }
            s_GameObjects.Clear();
            s_PendingDestroy.Clear();
            s_TimedDestroy.Clear();
            s_Invokes.Clear();
            Coroutine.s_Running.Clear();
            s_Context.Clear();
            s_FixedAccumulator = 0;
            s_FillDepth = 0;
            s_PrefabBuildDepth = 0;
            InFrame = false;
            QuitRequested = false;
            AutoFillReferences = true;
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Unload();
            SceneManagement.SceneManager.Reset();
            AfterReset?.Invoke();
        }

        // Builds a prefab: an asset GameObject outside any scene (no Awake/Update, not found by Find*); Instantiate makes live copies.
        public static GameObject BuildPrefab(string name, Action<GameObject> build)
        {
            s_PrefabBuildDepth++;
            try
            {
                var go = new GameObject(name);
                build?.Invoke(go);
                return go;
            }
            finally
            {
                s_PrefabBuildDepth--;
            }
        }

        // Calls the static [RuntimeInitializeOnLoadMethod] methods of the assembly in Unity's order.
        // afterSceneLoad: null = all, false = all but AfterSceneLoad, true = only AfterSceneLoad.
        public static void RunInitializeOnLoadMethods(Assembly assembly, bool? afterSceneLoad = null)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (var type in types)
            {
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                    {
                        methods.Add((m, attr.loadType));
                    }
                }
            }
            foreach (var (method, when) in methods.OrderBy(x => Order(x.when)))
            {
                bool isAfter = when == RuntimeInitializeLoadType.AfterSceneLoad;
                if (afterSceneLoad.HasValue && afterSceneLoad.Value != isAfter)
                {
                    continue;
                }
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        private static int Order(RuntimeInitializeLoadType t)
        {
            switch (t)
            {
                case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                default: return 4;
            }
        }

        private static void RunFrame()
        {
            if (InFrame)
            {
                return;
            }
            InFrame = true;
            try
            {
                Time.Advance();
                s_Context.Pump();
                RunStarts();
                RunFixedUpdates();
                Raise(BeforeUpdate);
                Broadcast("Update");
                RunInvokes();
                Coroutine.Tick(false);
                Broadcast("LateUpdate");
                Raise(AfterLateUpdate);
                s_Context.Pump();
                Coroutine.Tick(true);
                RunDestroys();
                SceneManagement.SceneManager.ProcessPending();
                Input.EndFrame();
            }
            finally
            {
                InFrame = false;
            }
        }

        private static void Raise(Action handlers)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action h in handlers.GetInvocationList())
            {
                try
                {
                    h();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (var go in s_GameObjects.ToArray())
                {
                    if (go.m_Destroyed || !go.activeInHierarchy)
                    {
                        continue;
                    }
                    foreach (var c in go.m_Components.ToArray())
                    {
                        if (c is Behaviour b && b.m_Enabled && c.m_Awoken && !c.m_Started && !c.m_Destroyed && go.activeInHierarchy)
                        {
                            c.m_Started = true;
                            any = true;
                            if (SendMessage(c, "Start") is System.Collections.IEnumerator routine && c is MonoBehaviour mb)
                            {
                                mb.StartCoroutine(routine);
                            }
                        }
                    }
                }
                if (!any)
                {
                    return;
                }
            }
        }

        private static void RunFixedUpdates()
        {
            float step = Time.fixedDeltaTime;
            if (step <= 0f)
            {
                return;
            }
            s_FixedAccumulator += Time.s_DeltaTime;
            int count = 0;
            while (s_FixedAccumulator >= step - 1e-6 && count < 10)
            {
                s_FixedAccumulator -= step;
                count++;
                Time.s_FixedTime += step;
                Time.s_InFixedStep = true;
                try
                {
                    Broadcast("FixedUpdate");
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }
            // Once ten fixed steps have run in one frame, the rest of the owed time is dropped
            // (fixedDeltaTime 0.02 and a 0.5 s frame run 10 steps and discard 0.3 s). Unity
            // instead bounds catch-up through Time.maximumDeltaTime.
            if (count == 10)
            {
                s_FixedAccumulator = 0;
            }
        }

        private static void Broadcast(string message)
        {
            foreach (var go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.m_Enabled && c.m_Started && !c.m_Destroyed && HasMessage(c.GetType(), message) && go.activeInHierarchy)
                    {
                        SendMessage(c, message);
                    }
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            s_Invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = Time.s_Time + Math.Max(0f, delay), Repeat = repeat });
        }

        private static void RunInvokes()
        {
            foreach (var entry in s_Invokes.ToArray())
            {
                if (Object.IsNull(entry.Owner))
                {
                    s_Invokes.Remove(entry);
                    continue;
                }
                if (Time.s_Time + 1e-6 < entry.Due)
                {
                    continue;
                }
                if (entry.Repeat > 0f)
                {
                    entry.Due += entry.Repeat;
                }
                else
                {
                    s_Invokes.Remove(entry);
                }
                SendMessage(entry.Owner, entry.Method);
            }
        }

        internal sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
        }
    }
}
