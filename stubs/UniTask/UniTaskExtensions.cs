// Stand-in for UniTask's extensions: Timeout, awaiting a UnityEngine.AsyncOperation (a failed web request throws UnityWebRequestException), Addressables handle ToUniTask.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public partial class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityEngine.Networking.UnityWebRequest unityWebRequest) : base(unityWebRequest.error)
        {
        }
    }

    public static partial class UniTaskExtensions
    {
        // Throws TimeoutException when the task has not finished within the time (frame-based, as UniTask.Delay).
        public static UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout) => new UniTask<T>(TimeoutCore(task.AsTask(), timeout));

        public static UniTask Timeout(this UniTask task, TimeSpan timeout) => new UniTask(TimeoutCore(task.AsTask(), timeout, () => true));

        private static Task<T> TimeoutCore<T>(Task<T> task, TimeSpan timeout) => TimeoutCore(task, timeout, () => task.Result);

        private static Task<T> TimeoutCore<T>(Task task, TimeSpan timeout, Func<T> result)
        {
            var source = new TaskCompletionSource<T>();
            var delayCancel = new CancellationTokenSource();
            var delay = UniTask.Delay(timeout, cancellationToken: delayCancel.Token).AsTask();
            UniTaskHelpers.Then(Task.WhenAny(task, delay), first =>
            {
                delayCancel.Cancel();
                if (((Task<Task>)first).Result != task) source.TrySetException(new TimeoutException("Exceed Timeout:" + timeout));
                else UniTaskHelpers.CopyOutcome(task, source, result);
            });
            return source.Task;
        }

        public static AsyncOperationAwaiter GetAwaiter(this AsyncOperation asyncOperation) => new AsyncOperationAwaiter(asyncOperation);

        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle) => new UniTask<T>(handle.Task);
    }

    // Completes when the operation's isDone turns true, checked at each frame; continues on the loop's thread.
    public readonly partial struct AsyncOperationAwaiter : ICriticalNotifyCompletion
    {
        private readonly AsyncOperation operation;

        public AsyncOperationAwaiter(AsyncOperation operation)
        {
            this.operation = operation;
        }

        public bool IsCompleted => operation.isDone;

        // A web request that ended in an error throws, as UniTask's await of UnityWebRequestAsyncOperation does.
        public void GetResult()
        {
            if (operation is UnityEngine.Networking.UnityWebRequestAsyncOperation { webRequest: var request }
                && request.result is UnityEngine.Networking.UnityWebRequest.Result.ConnectionError
                    or UnityEngine.Networking.UnityWebRequest.Result.ProtocolError
                    or UnityEngine.Networking.UnityWebRequest.Result.DataProcessingError)
            {
                throw new UnityWebRequestException(request);
            }
        }

        public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

        public void UnsafeOnCompleted(Action continuation)
        {
            var op = operation;
            // Unlike UniTask, which hooks the operation's completed event, this polls isDone from
            // the frame loop, so the continuation runs at the first loop check after completion
            // rather than from the completed callback.
            PlayerLoopHelper.Add(() =>
            {
                if (!op.isDone) return false;
                continuation();
                return true;
            });
        }
    }
}
