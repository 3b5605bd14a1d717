// Stand-in for PrimeTween.Tween (PrimeTween): no animation; each tween sets its end value at once and is then complete (not alive).
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PrimeTween
{
    public partial struct Tween
    {
        public void Stop()
        {
        }

        // Every tween has finished as it began, so none is left to stop.
        public static int StopAll(object onTarget = null) => 0;

        // The tween has already finished, so the callback runs now.
        public Tween OnComplete(Action onComplete, bool warnIfTargetDestroyed = true)
        {
            onComplete?.Invoke();
            return this;
        }

        public Tween OnComplete<T>(T target, Action<T> onComplete, bool warnIfTargetDestroyed = true) where T : class
        {
            onComplete?.Invoke(target);
            return this;
        }

        public TaskAwaiter GetAwaiter() => Task.CompletedTask.GetAwaiter();
    }

    public enum Ease
    {
        Default = 0,
        Linear = 1,
        OutQuad = 5,
        InOutSine = 4
    }

    public partial struct TweenSettings
    {
        public float duration;
    }
}
