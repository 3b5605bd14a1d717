// Stand-in for PrimeTween.Sequence (PrimeTween): its tweens have finished when added, so callbacks run in the order they are chained.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PrimeTween
{
    public partial struct Sequence
    {
        public static Sequence Create() => default;

        public static Sequence Create(Tween firstTween) => default;

        public Sequence Chain(Tween tween) => this;

        public Sequence ChainCallback(Action callback, bool warnIfTargetDestroyed = true)
        {
            callback();
            return this;
        }

        public Sequence OnComplete(Action onComplete, bool warnIfTargetDestroyed = true)
        {
            onComplete?.Invoke();
            return this;
        }

        public void Stop()
        {
        }

        public TaskAwaiter GetAwaiter() => Task.CompletedTask.GetAwaiter();
    }
}
