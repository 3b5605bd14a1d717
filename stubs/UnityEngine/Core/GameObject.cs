// Stand-in for UnityEngine.GameObject (Unity engine): holds components and a transform, activation runs the lifecycle.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_Name = name;
            m_IsAsset = EngineLoop.s_PrefabBuildDepth > 0;
            // Every object gets a RectTransform (a Transform) so that UI code casting transform to RectTransform works.
            m_Transform = new RectTransform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (!m_IsAsset)
            {
                m_SceneHandle = SceneManagement.SceneManager.HandleForNewObject();
                EngineLoop.s_GameObjects.Add(this);
            }
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t is not null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return !m_Destroyed;
            }
        }

        /// <summary>
        /// Any string is stored as the tag here; Unity throws a UnityException when the tag is not
        /// defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }

        public SceneManagement.Scene scene => new SceneManagement.Scene(m_Transform.root.m_GameObject.m_SceneHandle);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                EngineLoop.ActivationChanged(this, now);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType, true);

        /// <summary>
        /// T is not checked here, so a type that is neither a Component nor an interface just finds
        /// nothing; Unity throws an ArgumentException for such a T.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t is not null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                var found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive, false);
        }

        // Depth-first over this object and its children (inactive ones skipped unless asked for).
        internal void CollectInChildren<T>(List<T> results, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            Collect(this, results, includeInactive, firstOnly);
        }

        private static bool Collect<T>(GameObject go, List<T> results, bool includeInactive, bool firstOnly)
        {
            foreach (var c in go.m_Components)
            {
                if (c is T t)
                {
                    results.Add(t);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (var child in go.m_Transform.m_Children)
            {
                var cgo = child.m_GameObject;
                if (!includeInactive && !cgo.m_ActiveSelf)
                {
                    continue;
                }
                if (Collect(cgo, results, includeInactive, firstOnly) && firstOnly)
                {
                    return true;
                }
            }
            return false;
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject Find(string name)
        {
            foreach (var go in EngineLoop.s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                if (name.Contains('/'))
                {
                    if (go.m_Transform.m_Parent is null)
                    {
                        var path = name.TrimStart('/');
                        var first = path.Split('/')[0];
                        if (go.name == first)
                        {
                            var rest = path.Length > first.Length ? path.Substring(first.Length + 1) : "";
                            var found = rest.Length == 0 ? go.m_Transform : go.m_Transform.Find(rest);
                            if (found is not null && found.m_GameObject.activeInHierarchy)
                            {
                                return found.m_GameObject;
                            }
                        }
                    }
                }
                else if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }
    }
}
