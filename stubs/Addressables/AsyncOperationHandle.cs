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

        internal event Action<AsyncOperationHandle<T>> Completed
        {
            add
            {
                if (Status != AsyncOperationStatus.None)
                {
                    value?.Invoke(new AsyncOperationHandle<T>(this));
                }
                else
                {
                    _completed += value;
                }
            }
            remove => _completed -= value;
        }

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
        public bool IsDone => Valid.Status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => Valid.Status;
        public TObject Result => Valid.Result;
        public Exception OperationException => Valid.Exception;
        public float PercentComplete => IsDone ? 1f : 0f;
        public Task<TObject> Task => Valid.Task;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => Valid.Completed += value;
            remove => Valid.Completed -= value;
        }

        public TObject WaitForCompletion()
        {
            Valid.Run();
            return _op.Result;
        }

        private ResourceOperation<TObject> Valid =>
            IsValid() ? _op : throw new Exception("Attempting to use an invalid operation handle");
    }
}
