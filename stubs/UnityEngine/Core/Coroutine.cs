// Stand-in for UnityEngine.Coroutine and the yield instructions (Unity engine): coroutines stepped by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal bool m_Done;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private int m_MinFrame;
        private float m_ResumeTime;
        private bool m_EndOfFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Root = routine };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            co.Advance();
            return co;
        }

        internal void Stop()
        {
            m_Done = true;
            s_Running.Remove(this);
        }

        internal static void StopWhere(Predicate<Coroutine> match)
        {
            foreach (var co in s_Running.ToArray())
            {
                if (match(co))
                {
                    co.Stop();
                }
            }
        }

        // Resumes the coroutines whose wait is over; endOfFrame selects those waiting for WaitForEndOfFrame.
        internal static void Tick(bool endOfFrame)
        {
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Done)
                {
                    continue;
                }
                if (Object.IsNull(co.m_Owner))
                {
                    co.Stop();
                    continue;
                }
                if (co.m_EndOfFrame == endOfFrame && co.Ready())
                {
                    co.Advance();
                }
            }
        }

        private bool Ready()
        {
            if (m_EndOfFrame)
            {
                return true;
            }
            if (Time.frameCount < m_MinFrame)
            {
                return false;
            }
            switch (m_Wait)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.time >= m_ResumeTime;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    // Any other yielded object resumes on the next frame; Unity, for example,
                    // holds a WaitForFixedUpdate until the next physics step.
                    return true;
            }
        }

        private void Advance()
        {
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Stop();
                    return;
                }
                if (m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested && y is not CustomYieldInstruction)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = y;
                m_EndOfFrame = y is WaitForEndOfFrame;
                m_MinFrame = Time.frameCount + 1;
                if (y is WaitForSeconds w)
                {
                    m_ResumeTime = Time.time + w.m_Seconds;
                }
                else if (y is WaitForSecondsRealtime realtime)
                {
                    _ = realtime.keepWaiting;
                }
                return;
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset()
        {
        }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;

        public float waitTime { get; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f)
                {
                    m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait)
                {
                    m_WaitUntil = -1f;
                }
                return wait;
            }
        }
    }
}
