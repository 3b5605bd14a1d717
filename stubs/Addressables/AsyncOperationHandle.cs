// Stand-in for UnityEngine.ResourceManagement.AsyncOperations (Addressables): a handle over an operation that finishes on the frame loop.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    // The work runs once: on the loop's thread between frames, or at once when WaitForCompletion is called.
    internal sealed class ResourceOperation<T>
    {
        private readonly Func<T> _work;
        private readonly TaskCompletionSource<T> _task = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        private Action<AsyncOperationHandle<T>> _completed;

        internal ResourceOperation(Func<T> work)
        {
            _work = work;
            SynchronizationContext loop = EngineLoop.SynchronizationContext;
            if (loop != null)
            {
                loop.Post(_ => Run(), null);
            }
            else
            {
                Run();
            }
        }

        internal T Result { get; private set; }
        internal AsyncOperationStatus Status { get; private set; }
        internal Exception Exception { get; private set; }
        internal bool Released { get; set; }
        internal Task<T> Task => _task.Task;

        internal void Run()
        {
            if (Status != AsyncOperationStatus.None)
            {
                return;
            }
            try
            {
                Result = _work();
                Status = AsyncOperationStatus.Succeeded;
            }
            catch (Exception ex)
            {
                Exception = ex;
                Status = AsyncOperationStatus.Failed;
                Debug.LogError(ex.Message);
            }
            _task.TrySetResult(Result);
            Action<AsyncOperationHandle<T>> handlers = _completed;
            _completed = null;
            handlers?.Invoke(new AsyncOperationHandle<T>(this));
        }
    }

    public partial struct AsyncOperationHandle<TObject>
    {
        private readonly ResourceOperation<TObject> _op;

        internal AsyncOperationHandle(ResourceOperation<TObject> op)
        {
            _op = op;
        }

        internal ResourceOperation<TObject> Operation => _op;

        public bool IsValid() => _op != null && !_op.Released;
        public AsyncOperationStatus Status => Valid.Status;
        public TObject Result => Valid.Result;
        public Task<TObject> Task => Valid.Task;

        private ResourceOperation<TObject> Valid =>
            IsValid() ? _op : throw new Exception("Attempting to use an invalid operation handle");
    }
}
