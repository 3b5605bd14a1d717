/*
 * Pulses a CanvasGroup's alpha every frame along a sine wave.
 */
using UnityEngine;

namespace Template.Scripts.UI
{
    public class SineCanvasGroupAlpha : MonoBehaviour
    {
        [SerializeField, Range(0, 1)] private float offset = 1f;
        [SerializeField] private float speed = 1f;
        [SerializeField] [Range(0, 1)] private float alpha = 1f;
        [SerializeField] private CanvasGroup canvasGroup;

        private void Update()
        {
            // Adding 1 and halving maps sine's -1..1 range onto 0..1; for example, sin = 0 gives
            // 0.5. The offset is added before speed multiplies it.
            alpha = (Mathf.Sin((Time.time + offset) * speed) + 1) / 2;
            canvasGroup.alpha = alpha;
        }
    }
}
