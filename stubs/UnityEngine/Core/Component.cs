// Stand-in for UnityEngine.Component / Behaviour / MonoBehaviour (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        public GameObject gameObject => throw new NotImplementedException();
        public Transform transform => throw new NotImplementedException();
        public string tag { get; set; }
        public T GetComponent<T>() => throw new NotImplementedException();
        public Component GetComponent(Type type) => throw new NotImplementedException();
        public bool TryGetComponent<T>(out T component) => throw new NotImplementedException();
        public T GetComponentInChildren<T>() => throw new NotImplementedException();
        public T GetComponentInChildren<T>(bool includeInactive) => throw new NotImplementedException();
        public T GetComponentInParent<T>() => throw new NotImplementedException();
        public T[] GetComponents<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => throw new NotImplementedException();
        public void GetComponentsInChildren<T>(List<T> results) => throw new NotImplementedException();
        public bool CompareTag(string tag) => throw new NotImplementedException();
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; }
        public bool isActiveAndEnabled => throw new NotImplementedException();
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => throw new NotImplementedException();
        public void StopCoroutine(Coroutine routine) => throw new NotImplementedException();
        public void StopCoroutine(IEnumerator routine) => throw new NotImplementedException();
        public void StopAllCoroutines() => throw new NotImplementedException();
        public void Invoke(string methodName, float time) => throw new NotImplementedException();
        public void CancelInvoke() => throw new NotImplementedException();
        public static void print(object message) => Debug.Log(message);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => throw new NotImplementedException();
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction { }
}
