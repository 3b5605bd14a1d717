// Stand-in for Cysharp.Threading.Tasks.UniTask (UniTask): an awaitable over System.Threading.Tasks.Task; default is completed.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Task task;

        internal UniTask(Task task)
        {
            this.task = task;
        }

        public static UniTask CompletedTask => default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        public Awaiter GetAwaiter() => new Awaiter(task);

        internal Task AsTask() => task ?? Task.CompletedTask;

        public void Forget() => UniTaskHelpers.Forget(task);

        public UniTask<bool> SuppressCancellationThrow() => new UniTask<bool>(UniTaskHelpers.Suppress(AsTask()));

        public readonly partial struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task task;

            internal Awaiter(Task task)
            {
                this.task = task;
            }

            public bool IsCompleted => task == null || task.IsCompleted;

            public void GetResult()
            {
                task?.GetAwaiter().GetResult();
            }

            public void OnCompleted(Action continuation)
            {
                if (task == null) continuation();
                else task.GetAwaiter().OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                if (task == null) continuation();
                else task.GetAwaiter().UnsafeOnCompleted(continuation);
            }
        }
    }

    public enum UniTaskStatus
    {
        Pending = 0,
        Succeeded = 1,
        Faulted = 2,
        Canceled = 3
    }
}
