// Stand-in for UnityEngine.Object (Unity engine): identity, Unity's null semantics, Destroy, Instantiate and the finders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_NextInstanceID;
        internal int m_InstanceID = ++s_NextInstanceID;
        internal bool m_Destroyed;
        internal string m_Name;

        public string name
        {
            // This getter has no check for a destroyed object, so it still returns the stored
            // name, whereas reading the name of a destroyed object in Unity throws a
            // MissingReferenceException.
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name ?? "";
        internal virtual void SetNameInternal(string value) => m_Name = value;
        internal static int NewInstanceID() => ++s_NextInstanceID;

        public static void Destroy(Object obj) => EngineLoop.ScheduleDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => EngineLoop.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => SceneManagement.SceneManager.MoveToDontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)ObjectCloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)ObjectCloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)ObjectCloner.Clone(original, null, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirst<T>(includeInactive);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirst<T>(false);
        public static T[] FindObjectsByType<T>() where T : Object => FindAll<T>(false, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false).ToArray();

        private static T FindFirst<T>(bool includeInactive) where T : Object
        {
            var all = FindAll<T>(includeInactive, false);
            return all.Count > 0 ? all[0] : null;
        }

        // Every live scene object of type T (GameObjects, components), in creation order; assets (prefabs) are not included.
        internal static List<T> FindAll<T>(bool includeInactive, bool sortById) where T : Object
        {
            var result = new List<T>();
            foreach (var go in EngineLoop.s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (go is T g)
                {
                    result.Add(g);
                    continue;
                }
                foreach (var c in go.m_Components)
                {
                    if (!c.m_Destroyed && c is T t)
                    {
                        result.Add(t);
                    }
                }
            }
            if (sortById)
            {
                result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            }
            return result;
        }

        internal static bool IsNull(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
}
