// Stand-in internals for UniTask: status mapping, Forget's error logging, and task plumbing that stays on the completing thread.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    internal static partial class UniTaskHelpers
    {
        internal static UniTaskStatus ToStatus(Task task)
        {
            if (task == null) return UniTaskStatus.Succeeded;
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion: return UniTaskStatus.Succeeded;
                case TaskStatus.Canceled: return UniTaskStatus.Canceled;
                case TaskStatus.Faulted: return UniTaskStatus.Faulted;
                default: return UniTaskStatus.Pending;
            }
        }

        // Unobserved errors go to the log; cancellation is silent (UniTask's default).
        internal static void ReportUnobserved(Exception exception)
        {
            if (exception is OperationCanceledException) return;
            UnityEngine.Debug.LogException(exception);
        }

        internal static void Forget(Task task)
        {
            if (task == null || task.Status == TaskStatus.RanToCompletion) return;
            Then(task, t =>
            {
                if (t.IsFaulted) ReportUnobserved(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception);
            });
        }

        // Runs the callback on the thread that completes the task (no hop to the thread pool, so frames stay deterministic).
        internal static void Then(Task task, Action<Task> callback)
        {
            task.ContinueWith(callback, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        internal static bool IsCanceled(Task task) =>
            task.IsCanceled || (task.IsFaulted && task.Exception.InnerException is OperationCanceledException);

        // Passes a finished task's outcome on to a completion source.
        internal static void CopyOutcome<T>(Task from, TaskCompletionSource<T> to, Func<T> result)
        {
            if (from.IsCanceled) to.TrySetCanceled();
            else if (from.IsFaulted) to.TrySetException(from.Exception.InnerExceptions);
            else to.TrySetResult(result());
        }

        internal static Task<bool> Suppress(Task task)
        {
            var source = new TaskCompletionSource<bool>();
            Then(task, t =>
            {
                if (IsCanceled(t)) source.TrySetResult(true);
                else CopyOutcome(t, source, () => false);
            });
            return source.Task;
        }

        internal static Task<(bool IsCanceled, T Result)> Suppress<T>(Task<T> task)
        {
            var source = new TaskCompletionSource<(bool IsCanceled, T Result)>();
            Then(task, t =>
            {
                if (IsCanceled(t)) source.TrySetResult((true, default));
                else CopyOutcome(t, source, () => (false, task.Result));
            });
            return source.Task;
        }
    }
}
