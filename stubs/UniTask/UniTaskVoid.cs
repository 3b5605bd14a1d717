// Stand-in for Cysharp.Threading.Tasks.UniTaskVoid (UniTask): the fire-and-forget async return type.
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly partial struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }
}
