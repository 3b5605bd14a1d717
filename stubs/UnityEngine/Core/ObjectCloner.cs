// Stand-in for Unity's Instantiate (Unity engine): copies a GameObject hierarchy with its serialized fields, references remapped to the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static partial class ObjectCloner
    {
        // Returned by CopyValue for values Unity does not serialize: the copy keeps its own default.
        private static readonly object Skip = new object();
        private static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject go)
            {
                return CloneGameObject(go, parent, worldPositionStays, position, rotation, out _);
            }
            if (original is Component component)
            {
                CloneGameObject(component.m_GameObject, parent, worldPositionStays, position, rotation, out var map);
                return (Object)map[component];
            }
            // Assets (ScriptableObject, Material, ...): a copy of the object, its lists copied.
            var copy = (Object)s_MemberwiseClone.Invoke(original, null);
            copy.m_InstanceID = Object.NewInstanceID();
            copy.m_Name = original.name + "(Clone)";
            var assetMap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            CopyFields(original, copy, assetMap, 0);
            return copy;
        }

        private static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var rootClone = CreateShells(original, null, map, pairs);
            rootClone.m_Name = original.name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                CopyFields(from, to, map, 0);
            }
            var t = rootClone.m_Transform;
            if (parent is not null)
            {
                t.SetParent(parent, false);
                if (worldPositionStays && !position.HasValue)
                {
                    t.position = original.m_Transform.position;
                    t.rotation = original.m_Transform.rotation;
                }
            }
            if (position.HasValue)
            {
                t.position = position.Value;
            }
            if (rotation.HasValue)
            {
                t.rotation = rotation.Value;
            }
            // The lifecycle runs once everything is in place, as when a prefab is loaded.
            rootClone.m_ActiveSelf = false;
            rootClone.SetActive(original.m_ActiveSelf);
            return rootClone;
        }

        private static GameObject CreateShells(GameObject original, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var clone = new GameObject(original.name);
            clone.m_ActiveSelf = parent is null ? false : original.m_ActiveSelf;
            clone.tag = original.tag;
            clone.layer = original.layer;
            map[original] = clone;
            var src = original.m_Transform;
            var dst = clone.m_Transform;
            map[src] = dst;
            if (parent is not null)
            {
                dst.m_Parent = parent;
                parent.m_Children.Add(dst);
            }
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
            dst.localScale = src.localScale;
            if (src is RectTransform rs && dst is RectTransform rd)
            {
                rd.anchorMin = rs.anchorMin;
                rd.anchorMax = rs.anchorMax;
                rd.pivot = rs.pivot;
                rd.sizeDelta = rs.sizeDelta;
            }
            foreach (var c in original.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = clone;
                clone.m_Components.Add(copy);
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).m_Enabled = b.m_Enabled;
                }
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.m_Children)
            {
                CreateShells(child.m_GameObject, dst, map, pairs);
            }
            return clone;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var f in EngineLoop.SerializedFields(from.GetType()))
            {
                var v = CopyValue(f.GetValue(from), map, depth);
                if (!ReferenceEquals(v, Skip))
                {
                    f.SetValue(to, v);
                }
            }
        }

        private static object Copied(object value, Dictionary<object, object> map, int depth)
        {
            var v = CopyValue(value, map, depth);
            return ReferenceEquals(v, Skip) ? value : v;
        }

        // Copies a serialized value: objects of the cloned hierarchy map to their copies, lists/arrays/serializable classes are copied.
        internal static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }
            if (value is Object uo)
            {
                return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            }
            var type = value.GetType();
            // Delegates and objects nested more than 10 levels deep are shared with the original
            // here, whereas Unity's serializer does not carry delegates over and stops at a
            // nesting depth of 10, so its copy keeps the defaults.
            if (type.IsValueType || depth > 10 || value is Delegate)
            {
                return value;
            }
            // Two fields that point to the same plain serializable object still share one copy
            // here, whereas Unity serializes such classes by value, so each field gets its own
            // copy.
            if (map.TryGetValue(value, out var done))
            {
                return done;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Copied(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            // Dictionaries are copied here, whereas Unity does not serialize dictionary fields, so
            // its clone keeps whatever the field initializer or constructor gave it.
            if (value is IDictionary dict && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in dict)
                {
                    copy[Copied(e.Key, map, depth + 1)] = Copied(e.Value, map, depth + 1);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type, list.Count);
                map[value] = copy;
                foreach (var item in list)
                {
                    copy.Add(Copied(item, map, depth + 1));
                }
                return copy;
            }
            if (type.IsSerializable && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return Skip;
        }
    }
}
