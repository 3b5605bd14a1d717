// Stand-in for deVoid.Utils.ASignal and ASignal<T>/<T,U>/<T,U,V> (deVoid Signals): listeners called in order of adding.
// A listener added twice is kept once; a listener removed during a dispatch is not called after its removal.
using System;
using System.Collections.Generic;

namespace deVoid.Utils
{
    public abstract partial class ASignal : ISignal
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action handler)
        {
            if (!listeners.Contains(handler)) listeners.Add(handler);
        }

        public void RemoveListener(Action handler)
        {
            listeners.Remove(handler);
        }

        public void Dispatch()
        {
            foreach (Action handler in listeners.ToArray())
            {
                if (listeners.Contains(handler)) handler();
            }
        }
    }

    public abstract partial class ASignal<T> : ISignal
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> handler)
        {
            if (!listeners.Contains(handler)) listeners.Add(handler);
        }

        public void RemoveListener(Action<T> handler)
        {
            listeners.Remove(handler);
        }

        public void Dispatch(T arg1)
        {
            foreach (Action<T> handler in listeners.ToArray())
            {
                if (listeners.Contains(handler)) handler(arg1);
            }
        }
    }

    public abstract partial class ASignal<T, U> : ISignal
    {
        private readonly List<Action<T, U>> listeners = new List<Action<T, U>>();

        public void AddListener(Action<T, U> handler)
        {
            if (!listeners.Contains(handler)) listeners.Add(handler);
        }

        public void RemoveListener(Action<T, U> handler)
        {
            listeners.Remove(handler);
        }

        public void Dispatch(T arg1, U arg2)
        {
            foreach (Action<T, U> handler in listeners.ToArray())
            {
                if (listeners.Contains(handler)) handler(arg1, arg2);
            }
        }
    }

    public abstract partial class ASignal<T, U, V> : ISignal
    {
        private readonly List<Action<T, U, V>> listeners = new List<Action<T, U, V>>();

        public void AddListener(Action<T, U, V> handler)
        {
            if (!listeners.Contains(handler)) listeners.Add(handler);
        }

        public void RemoveListener(Action<T, U, V> handler)
        {
            listeners.Remove(handler);
        }

        public void Dispatch(T arg1, U arg2, V arg3)
        {
            foreach (Action<T, U, V> handler in listeners.ToArray())
            {
                if (listeners.Contains(handler)) handler(arg1, arg2, arg3);
            }
        }
    }
}
