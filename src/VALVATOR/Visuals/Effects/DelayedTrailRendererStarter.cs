using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace VALVATOR.Visuals.Effects
{
    /// <summary>
    ///     We want to force a delay before trail renderers start so that the effect is consistent every time.
    ///     This script does this by disabling any enabled trail renderers until after a delay.
    /// </summary>
    public class DelayedTrailRendererStarter : MonoBehaviour
    {
        private const float Delay = 0.2f;

        public void StartTrailRenderers()
        {
            StartTrailRenderersInternal().Forget();
        }

        private async UniTaskVoid StartTrailRenderersInternal()
        {
            var trailRenderers = GetComponentsInChildren<TrailRenderer>();

            // Only renderers enabled now are captured, so any that were deliberately disabled stay
            // off after the delay.
            var trailRenderersToRestore = trailRenderers
                .Where(trailRenderer => trailRenderer.enabled)
                .ToList();

            foreach (var trailRenderer in trailRenderersToRestore)
            {
                trailRenderer.enabled = false;
            }

            // Delay is in seconds and UniTask.Delay takes milliseconds, so 0.2 becomes 200 ms.
            await UniTask.Delay((int)(Delay * 1000),
                delayTiming: PlayerLoopTiming.Update
            );

            foreach (var trailRenderer in trailRenderersToRestore)
            {
                trailRenderer.enabled = true;
            }
        }
    }
}
