// Stand-in for UnityEngine.GameObject (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        public GameObject() => throw new NotImplementedException();
        public GameObject(string name) => throw new NotImplementedException();
        public GameObject(string name, params Type[] components) => throw new NotImplementedException();
        public Transform transform => throw new NotImplementedException();
        public GameObject gameObject => this;
        public bool activeSelf => throw new NotImplementedException();
        public bool activeInHierarchy => throw new NotImplementedException();
        public string tag { get; set; }
        public int layer { get; set; }
        public SceneManagement.Scene scene => throw new NotImplementedException();
        public void SetActive(bool value) => throw new NotImplementedException();
        public T AddComponent<T>() where T : Component => throw new NotImplementedException();
        public Component AddComponent(Type componentType) => throw new NotImplementedException();
        public T GetComponent<T>() => throw new NotImplementedException();
        public Component GetComponent(Type type) => throw new NotImplementedException();
        public bool TryGetComponent<T>(out T component) => throw new NotImplementedException();
        public T GetComponentInChildren<T>() => throw new NotImplementedException();
        public T GetComponentInChildren<T>(bool includeInactive) => throw new NotImplementedException();
        public T GetComponentInParent<T>() => throw new NotImplementedException();
        public T[] GetComponents<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => throw new NotImplementedException();
        public bool CompareTag(string tag) => throw new NotImplementedException();
        public static GameObject Find(string name) => throw new NotImplementedException();
        public static GameObject FindWithTag(string tag) => throw new NotImplementedException();
        public static GameObject[] FindGameObjectsWithTag(string tag) => throw new NotImplementedException();
    }
}
