// Stand-in for Unity's UnitySynchronizationContext (Unity engine): async continuations queue here and run on the loop's thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed partial class UnitySynchronizationContext : SynchronizationContext
    {
        private const int MaxCallbacksPerPump = 10000;
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private readonly AutoResetEvent m_Posted = new AutoResetEvent(false);
        internal int m_MainThreadId = -1;

        public override void Post(SendOrPostCallback d, object state)
        {
            m_Queue.Enqueue((d, state));
            m_Posted.Set();
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == m_MainThreadId)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim(false))
            {
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs the queued callbacks, also those queued meanwhile (bounded).
        internal void Pump()
        {
            // Unity runs only the callbacks already queued when its pump begins and leaves later
            // posts for the next frame.
            for (int i = 0; i < MaxCallbacksPerPump && m_Queue.TryDequeue(out var item); i++)
            {
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void WaitForWork(int milliseconds)
        {
            if (m_Queue.IsEmpty)
            {
                m_Posted.WaitOne(milliseconds);
            }
        }

        internal void Clear()
        {
            while (m_Queue.TryDequeue(out _))
            {
            }
        }
    }
}
