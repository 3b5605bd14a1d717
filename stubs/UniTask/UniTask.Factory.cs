// Stand-in for UniTask's static factories (Delay, DelayFrame, Yield, WaitUntil, WaitWhile, WhenAll, RunOnThreadPool, SwitchToMainThread, Void).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        /// <summary>
        /// The delayTiming argument is ignored here, and every wait is checked before Update;
        /// UniTask runs the wait at the timing it is given.
        /// </summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
            => DelaySeconds(millisecondsDelay / 1000.0, ignoreTimeScale, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
            => DelaySeconds(delayTimeSpan.TotalSeconds, ignoreTimeScale, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
            => DelaySeconds(millisecondsDelay / 1000.0, delayType == DelayType.UnscaledDeltaTime, cancellationToken);

        // Completes at the first frame at which Time.time (or Time.unscaledTime) has advanced by the delay.
        private static UniTask DelaySeconds(double seconds, bool unscaled, CancellationToken cancellationToken)
        {
            // A negative delay completes at the next frame here, while UniTask throws
            // ArgumentOutOfRangeException for it.
            double start = unscaled ? UnityEngine.Time.unscaledTimeAsDouble : UnityEngine.Time.timeAsDouble;
            return OnFrames(() => (unscaled ? UnityEngine.Time.unscaledTimeAsDouble : UnityEngine.Time.timeAsDouble) - start >= seconds - 1e-6, cancellationToken);
        }

        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            // A count below one waits one frame here, while UniTask throws on a negative count;
            // from frame 10 a count of 3 gives target 13.
            int target = PlayerLoopHelper.Frame + Math.Max(1, delayFrameCount);
            return OnFrames(() => PlayerLoopHelper.Frame >= target, cancellationToken);
        }

        public static UniTask Yield() => OnFrames(() => true, default);

        public static UniTask Yield(CancellationToken cancellationToken) => OnFrames(() => true, cancellationToken);

        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken = default) => OnFrames(() => true, cancellationToken);

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
            => OnFrames(predicate, cancellationToken);

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
            => OnFrames(() => !predicate(), cancellationToken);

        // A wait checked at each coming frame; cancellation is seen at the next frame, as UniTask does by default.
        private static UniTask OnFrames(Func<bool> isDone, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return new UniTask(Task.FromCanceled(cancellationToken));
            var source = new TaskCompletionSource<bool>();
            PlayerLoopHelper.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    source.TrySetCanceled(cancellationToken);
                    return true;
                }
                bool done;
                try
                {
                    done = isDone();
                }
                catch (Exception e)
                {
                    source.TrySetException(e);
                    return true;
                }
                if (done) source.TrySetResult(true);
                return done;
            });
            return new UniTask(source.Task);
        }

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);

        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask()).ToArray()));

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);

        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks) => new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask()).ToArray()));

        public static UniTask<(T1, T2, T3)> WhenAll<T1, T2, T3>(UniTask<T1> task1, UniTask<T2> task2, UniTask<T3> task3)
            => new UniTask<(T1, T2, T3)>(WhenAllCore(task1.AsTask(), task2.AsTask(), task3.AsTask()));

        private static Task<(T1, T2, T3)> WhenAllCore<T1, T2, T3>(Task<T1> task1, Task<T2> task2, Task<T3> task3)
        {
            var source = new TaskCompletionSource<(T1, T2, T3)>();
            UniTaskHelpers.Then(Task.WhenAll(task1, task2, task3), all => UniTaskHelpers.CopyOutcome(all, source, () => (task1.Result, task2.Result, task3.Result)));
            return source.Task;
        }

        // Runs the work on a pool thread; with configureAwait the caller comes back on the loop at the next frame.
        public static UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default)
            => new UniTask(RunCore(() => { action(); return Task.FromResult(true); }, configureAwait, cancellationToken));

        public static UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
            => new UniTask<T>(RunCore(() => Task.FromResult(func()), configureAwait, cancellationToken));

        public static UniTask<T> RunOnThreadPool<T>(Func<UniTask<T>> func, bool configureAwait = true, CancellationToken cancellationToken = default)
            => new UniTask<T>(RunCore(() => func().AsTask(), configureAwait, cancellationToken));

        private static Task<T> RunCore<T>(Func<Task<T>> work, bool configureAwait, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
            var source = new TaskCompletionSource<T>();
            UniTaskHelpers.Then(Task.Run(work, cancellationToken), done =>
            {
                if (!configureAwait)
                {
                    UniTaskHelpers.CopyOutcome(done, source, () => ((Task<T>)done).Result);
                    return;
                }
                PlayerLoopHelper.Add(() =>
                {
                    UniTaskHelpers.CopyOutcome(done, source, () => ((Task<T>)done).Result);
                    return true;
                });
            });
            return source.Task;
        }

        public static SwitchToMainThreadAwaitable SwitchToMainThread() => default;

        public static void Void(Func<UniTaskVoid> asyncAction)
        {
            asyncAction().Forget();
        }
    }

    // Awaiting it continues on the loop's thread: at once when already there, else at the next frame.
    public readonly partial struct SwitchToMainThreadAwaitable
    {
        public Awaiter GetAwaiter() => default;

        public readonly partial struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => PlayerLoopHelper.IsMainThread;

            public void GetResult()
            {
            }

            public void OnCompleted(Action continuation) => PlayerLoopHelper.Add(() => { continuation(); return true; });

            public void UnsafeOnCompleted(Action continuation) => PlayerLoopHelper.Add(() => { continuation(); return true; });
        }
    }
}
