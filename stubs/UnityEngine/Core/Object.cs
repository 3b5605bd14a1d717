// Stand-in for UnityEngine.Object (Unity engine): the object model's root, with Destroy, Instantiate and find.
using System;

namespace UnityEngine
{
    public partial class Object
    {
        public string name { get; set; }
        public int GetInstanceID() => throw new NotImplementedException();
        public static void Destroy(Object obj) => throw new NotImplementedException();
        public static void Destroy(Object obj, float t) => throw new NotImplementedException();
        public static void DestroyImmediate(Object obj) => throw new NotImplementedException();
        public static void DontDestroyOnLoad(Object target) => throw new NotImplementedException();
        public static T Instantiate<T>(T original) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => throw new NotImplementedException();
        public static Object Instantiate(Object original) => throw new NotImplementedException();
        public static T FindObjectOfType<T>() where T : Object => throw new NotImplementedException();
        public static T FindFirstObjectByType<T>() where T : Object => throw new NotImplementedException();
        public static T FindAnyObjectByType<T>() where T : Object => throw new NotImplementedException();
        public static T[] FindObjectsOfType<T>() where T : Object => throw new NotImplementedException();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => throw new NotImplementedException();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => throw new NotImplementedException();
        public static bool operator ==(Object x, Object y) => throw new NotImplementedException();
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => exists != null;
        public override bool Equals(object other) => throw new NotImplementedException();
        public override int GetHashCode() => throw new NotImplementedException();
        public override string ToString() => name;
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
}
