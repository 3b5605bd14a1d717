// Stand-in for UniTask's GetCancellationTokenOnDestroy: a hidden component whose OnDestroy cancels the GameObject's token.
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks.Triggers
{
    public sealed partial class AsyncDestroyTrigger : MonoBehaviour
    {
        private CancellationTokenSource cancellation;

        public CancellationToken CancellationToken
        {
            get
            {
                // Unlike UniTask's trigger, this stub queues no check for a trigger whose Awake
                // never runs, so its token is cancelled only from OnDestroy.
                if (cancellation == null) cancellation = new CancellationTokenSource();
                return cancellation.Token;
            }
        }

        private void OnDestroy()
        {
            if (cancellation == null) cancellation = new CancellationTokenSource();
            cancellation.Cancel();
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    using Cysharp.Threading.Tasks.Triggers;

    public static partial class CancellationTokenSourceExtensions
    {
        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject)
        {
            if (gameObject == null) return new CancellationToken(true);
            var trigger = gameObject.GetComponent<AsyncDestroyTrigger>();
            if (trigger == null) trigger = gameObject.AddComponent<AsyncDestroyTrigger>();
            return trigger.CancellationToken;
        }

        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            if (component == null) return new CancellationToken(true);
            return component.gameObject.GetCancellationTokenOnDestroy();
        }
    }
}
