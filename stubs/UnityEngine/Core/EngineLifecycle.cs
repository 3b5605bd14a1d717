// Stand-in for Unity's object lifecycle: AddComponent, message calls by reflection, activation, destruction, scene references.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private const BindingFlags InstanceDeclared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, FieldInfo[]> s_SerializedFields = new Dictionary<Type, FieldInfo[]>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static readonly List<(Object obj, double due)> s_TimedDestroy = new List<(Object, double)>();
        private static int s_FillDepth;
        private const int MaxFillDepth = 3;

        // The parameterless method of that name on the type or its bases (private ones too); the most derived declaration wins.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            var key = (type, name);
            if (s_Messages.TryGetValue(key, out var found))
            {
                return found;
            }
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(name, InstanceDeclared, null, Type.EmptyTypes, null);
                if (found != null && !found.ContainsGenericParameters)
                {
                    break;
                }
                found = null;
            }
            s_Messages[key] = found;
            return found;
        }

        internal static bool HasMessage(Type type, string name) => FindMessage(type, name) != null;

        // Calls the message if the object has it; exceptions are logged, as Unity does.
        internal static object SendMessage(Object target, string name)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }

        internal static Component AddComponent(GameObject go, Type type, bool fillReferences)
        {
            if (Object.IsNull(go))
            {
                return null;
            }
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return go.m_Transform;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (required != null && !required.IsAbstract && go.GetComponent(required) is null)
                    {
                        AddComponent(go, required, fillReferences);
                    }
                }
            }
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            FillSerializableValues(c);
            if (fillReferences && AutoFillReferences)
            {
                FillReferences(c);
            }
            if (!go.m_IsAsset && go.activeInHierarchy)
            {
                AwakeAndEnable(c);
            }
            return c;
        }

        // The fields Unity would serialize: public or [SerializeField], instance, not readonly, not [NonSerialized].
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (s_SerializedFields.TryGetValue(type, out var cached))
            {
                return cached;
            }
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(InstanceDeclared))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
                    {
                        continue;
                    }
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                    {
                        list.Add(f);
                    }
                }
            }
            cached = list.ToArray();
            s_SerializedFields[type] = cached;
            return cached;
        }

        // Gives each null serialized reference (declared in project code) a new object, as the scene would hold (the Player
        // calls it itself for components it added with AutoFillReferences off and then linked to each other).
        public static void FillReferences(Component c)
        {
            if (s_FillDepth >= MaxFillDepth)
            {
                return;
            }
            s_FillDepth++;
            try
            {
                foreach (var f in SerializedFields(c.GetType()))
                {
                    if (f.DeclaringType.Assembly == typeof(Object).Assembly || !typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    // A [ReadOnly] field is shown, not set, in the inspector: the game fills it at run time, the scene holds none.
                    if (f.IsDefined(typeof(EditorAttributes.ReadOnlyAttribute), true) || f.GetValue(c) is not null)
                    {
                        continue;
                    }
                    var value = CreateSceneObject(f.FieldType, f.Name, c.m_GameObject);
                    if (value is not null)
                    {
                        f.SetValue(c, value);
                    }
                }
            }
            finally
            {
                s_FillDepth--;
            }
        }

        // As Unity's serializer does: a null serialized field of a [Serializable] class, list or array gets a new, empty value
        // (inside such values too).
        private static void FillSerializableValues(object target, int depth = 0)
        {
            // Nesting stops after five levels (depth 0 to 4), so a [Serializable] value deeper
            // than that keeps a null field; Unity's serializer goes down to a depth of 10.
            if (depth > 4)
            {
                return;
            }
            foreach (var f in SerializedFields(target.GetType()))
            {
                var type = f.FieldType;
                // Unity's serializer never leaves a serialized string null: it reads back as "".
                if (type == typeof(string) && f.GetValue(target) is null)
                {
                    f.SetValue(target, string.Empty);
                    continue;
                }
                if (typeof(Object).IsAssignableFrom(type) || type == typeof(string) || type.IsValueType || type.IsAbstract || type.IsInterface
                    || typeof(Delegate).IsAssignableFrom(type))
                {
                    continue;
                }
                object value = f.GetValue(target);
                if (value is null)
                {
                    if (type.IsArray)
                    {
                        f.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                        continue;
                    }
                    if (!type.IsSerializable || type.GetConstructor(Type.EmptyTypes) == null)
                    {
                        continue;
                    }
                    value = Activator.CreateInstance(type);
                    f.SetValue(target, value);
                }
                if (!(value is System.Collections.IEnumerable) && type.Assembly != typeof(Object).Assembly)
                {
                    FillSerializableValues(value, depth + 1);
                }
            }
        }

        private static Object CreateSceneObject(Type type, string name, GameObject owner)
        {
            if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
            {
                return null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (type == typeof(ScriptableObject))
                {
                    return null;
                }
                var so = ScriptableObject.CreateInstance(type);
                so.m_Name = name;
                return so;
            }
            bool isComponent = typeof(Component).IsAssignableFrom(type);
            if (type != typeof(GameObject) && !isComponent)
            {
                return null;
            }
            if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour))
            {
                return null;
            }
            if (owner.m_IsAsset)
            {
                s_PrefabBuildDepth++;
            }
            try
            {
                var child = new GameObject(name);
                child.m_Transform.SetParent(owner.m_Transform, false);
                if (type == typeof(GameObject))
                {
                    return child;
                }
                return typeof(Transform).IsAssignableFrom(type) ? child.m_Transform : AddComponent(child, type, true);
            }
            finally
            {
                if (owner.m_IsAsset)
                {
                    s_PrefabBuildDepth--;
                }
            }
        }

        internal static void AwakeAndEnable(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                SendMessage(c, "Awake");
            }
            if (c.m_Destroyed || c.m_EnabledCalled || !(c is not Behaviour b || b.m_Enabled) || !c.m_GameObject.activeInHierarchy)
            {
                return;
            }
            c.m_EnabledCalled = true;
            SendMessage(c, "OnEnable");
        }

        private static void Disable(Component c)
        {
            if (c.m_EnabledCalled)
            {
                c.m_EnabledCalled = false;
                SendMessage(c, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            var go = b.m_GameObject;
            if (go is null || b.m_Destroyed || go.m_IsAsset || !b.m_Awoken || !go.activeInHierarchy)
            {
                return;
            }
            if (b.m_Enabled)
            {
                AwakeAndEnable(b);
            }
            else
            {
                Disable(b);
            }
        }

        // The object and its descendants, in hierarchy order; onlyActiveSelf skips children that are inactive themselves.
        private static List<GameObject> Subtree(GameObject root, bool onlyActiveSelf)
        {
            var list = new List<GameObject>();
            var stack = new Stack<GameObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var go = stack.Pop();
                list.Add(go);
                var children = go.m_Transform.m_Children;
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    var child = children[i].m_GameObject;
                    if (!onlyActiveSelf || child.m_ActiveSelf)
                    {
                        stack.Push(child);
                    }
                }
            }
            return list;
        }

        internal static void ActivationChanged(GameObject root, bool active)
        {
            if (root.m_IsAsset)
            {
                return;
            }
            var changed = Subtree(root, true);
            foreach (var go in changed)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed || go.activeInHierarchy != active)
                    {
                        continue;
                    }
                    if (active)
                    {
                        AwakeAndEnable(c);
                    }
                    else
                    {
                        Disable(c);
                    }
                }
            }
            if (!active)
            {
                var set = new HashSet<GameObject>(changed);
                Coroutine.StopWhere(co => set.Contains(co.m_Owner.m_GameObject));
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (Object.IsNull(obj))
            {
                return;
            }
            if (delay <= 0f)
            {
                s_PendingDestroy.Add(obj);
            }
            else
            {
                s_TimedDestroy.Add((obj, Time.s_Time + delay));
            }
        }

        private static void RunDestroys()
        {
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
            {
                if (Time.s_Time + 1e-6 >= s_TimedDestroy[i].due)
                {
                    s_PendingDestroy.Add(s_TimedDestroy[i].obj);
                    s_TimedDestroy.RemoveAt(i);
                }
            }
            for (int pass = 0; pass < 10 && s_PendingDestroy.Count > 0; pass++)
            {
                var batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj))
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    if (t.m_GameObject is null)
                    {
                        t.m_Destroyed = true;
                    }
                    else
                    {
                        Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    }
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    SendMessage(so, "OnDisable");
                    SendMessage(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            Disable(c);
            if (c.m_Awoken)
            {
                SendMessage(c, "OnDestroy");
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
            if (c is MonoBehaviour mb)
            {
                Coroutine.StopWhere(co => ReferenceEquals(co.m_Owner, mb));
                s_Invokes.RemoveAll(i => ReferenceEquals(i.Owner, mb));
            }
        }

        internal static void DestroyGameObject(GameObject root)
        {
            if (root.m_Destroyed)
            {
                return;
            }
            var all = Subtree(root, false);
            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    Disable(c);
                }
            }
            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Awoken && !c.m_Destroyed)
                    {
                        SendMessage(c, "OnDestroy");
                    }
                    c.m_Destroyed = true;
                }
            }
            var set = new HashSet<GameObject>(all);
            Coroutine.StopWhere(co => set.Contains(co.m_Owner.m_GameObject));
            s_Invokes.RemoveAll(i => set.Contains(i.Owner.m_GameObject));
            foreach (var go in all)
            {
                go.m_Destroyed = true;
            }
            s_GameObjects.RemoveAll(set.Contains);
            var parent = root.m_Transform.m_Parent;
            if (parent is not null)
            {
                parent.m_Children.Remove(root.m_Transform);
            }
        }
    }
}
