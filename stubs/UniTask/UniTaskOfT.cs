// Stand-in for Cysharp.Threading.Tasks.UniTask<T> (UniTask): an awaitable result over Task<T>, or a value already there.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly partial struct UniTask<T>
    {
        private readonly Task<T> task;
        private readonly T result;

        internal UniTask(Task<T> task)
        {
            this.task = task;
            result = default;
        }

        public UniTask(T result)
        {
            task = null;
            this.result = result;
        }

        public UniTaskStatus Status => UniTaskHelpers.ToStatus(task);

        public Awaiter GetAwaiter() => new Awaiter(task, result);

        internal Task<T> AsTask() => task ?? Task.FromResult(result);

        public void Forget() => UniTaskHelpers.Forget(task);

        // A Task can be awaited any number of times.
        public UniTask<T> Preserve() => this;

        public UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow() =>
            new UniTask<(bool IsCanceled, T Result)>(UniTaskHelpers.Suppress(AsTask()));

        public readonly partial struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task<T> task;
            private readonly T result;

            internal Awaiter(Task<T> task, T result)
            {
                this.task = task;
                this.result = result;
            }

            public bool IsCompleted => task == null || task.IsCompleted;

            public T GetResult() => task == null ? result : task.GetAwaiter().GetResult();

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
}
