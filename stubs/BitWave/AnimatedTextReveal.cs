// Stand-in for BitWave_Labs.AnimatedTextReveal.AnimatedTextReveal (BitWave Labs): no animation; a fade finishes at once and keeps its shown state.
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace BitWave_Labs.AnimatedTextReveal
{
    public partial class AnimatedTextReveal : MonoBehaviour
    {
        private bool shown;

        public UniTask FadeTextAsync(bool show, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            shown = show;
            return UniTask.CompletedTask;
        }

        public void StopFade()
        {
        }
    }
}
