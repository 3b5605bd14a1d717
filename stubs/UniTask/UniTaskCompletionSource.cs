// Stand-in for Cysharp.Threading.Tasks.UniTaskCompletionSource(<T>) (UniTask): a UniTask completed by hand.
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public partial class UniTaskCompletionSource
    {
        private readonly TaskCompletionSource<bool> source = new TaskCompletionSource<bool>();

        public UniTask Task => new UniTask(source.Task);
    }

    public partial class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();

        public UniTask<T> Task => new UniTask<T>(source.Task);

        public bool TrySetResult(T result) => source.TrySetResult(result);
    }
}
