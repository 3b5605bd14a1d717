// Stand-in for UniTask's player-loop runner: frame-based waits are checked once per frame, before Update, from UnityEngine.EngineLoop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Update = 5
    }

    public enum DelayType
    {
        DeltaTime = 0,
        UnscaledDeltaTime = 1
    }

    internal static partial class PlayerLoopHelper
    {
        private static readonly object gate = new object();
        private static List<Func<bool>> pending = new List<Func<bool>>();
        private static int frame;
        private static int mainThreadId;

        // Hooked when the stand-in assembly loads, so the loop's thread is known from its first frame.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook()
        {
            UnityEngine.EngineLoop.BeforeUpdate += RunFrame;
            UnityEngine.EngineLoop.AfterReset += Clear;
        }

        // The loop was reset (tests): waits that are still pending are dropped.
        private static void Clear()
        {
            lock (gate)
            {
                pending = new List<Func<bool>>();
            }
        }

        // Frames run so far (counted at each BeforeUpdate).
        internal static int Frame => Volatile.Read(ref frame);

        // True on the loop's thread (the one that installed the loop's SynchronizationContext or ran the last frame).
        internal static bool IsMainThread =>
            SynchronizationContext.Current == UnityEngine.EngineLoop.SynchronizationContext
            || Volatile.Read(ref mainThreadId) == Environment.CurrentManagedThreadId;

        // Adds a check that runs at each coming frame until it answers true.
        internal static void Add(Func<bool> check)
        {
            lock (gate)
            {
                pending.Add(check);
            }
        }

        private static void RunFrame()
        {
            Volatile.Write(ref mainThreadId, Environment.CurrentManagedThreadId);
            Interlocked.Increment(ref frame);
            List<Func<bool>> current;
            lock (gate)
            {
                current = pending;
                pending = new List<Func<bool>>();
            }
            var keep = new List<Func<bool>>();
            foreach (var check in current)
            {
                bool done;
                try
                {
                    done = check();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                    done = true;
                }
                if (!done) keep.Add(check);
            }
            lock (gate)
            {
                // Checks added while this frame ran wait for the next frame, after the older ones.
                keep.AddRange(pending);
                pending = keep;
            }
        }
    }
}
