// Stand-in for UnityEngine.MonoBehaviour (Unity engine): scripts; coroutines and Invoke run on the frame loop.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) => Coroutine.StopWhere(c => c.m_Owner == this && c.m_Root == routine);
        public void StopAllCoroutines() => Coroutine.StopWhere(c => c.m_Owner == this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.s_Invokes.RemoveAll(i => ReferenceEquals(i.Owner, this));
        public void CancelInvoke(string methodName) => EngineLoop.s_Invokes.RemoveAll(i => ReferenceEquals(i.Owner, this) && i.Method == methodName);
        public bool IsInvoking() => EngineLoop.s_Invokes.Exists(i => ReferenceEquals(i.Owner, this));
        public bool IsInvoking(string methodName) => EngineLoop.s_Invokes.Exists(i => ReferenceEquals(i.Owner, this) && i.Method == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_Name = "";
            EngineLoop.SendMessage(so, "Awake");
            EngineLoop.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
