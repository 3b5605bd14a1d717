/*
 * Plays a one-shot highlight: the canvas group becomes fully visible, the transform punches in
 * scale, the group holds, then it fades out. The group starts hidden from Awake.
 */
using EditorAttributes;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.UI
{
    public class HighlightEffect : MonoBehaviour
    {
        [SerializeField] private Vector3 strength = new Vector3(0.05f, 0.05f);

        [SerializeField] private float flashFrequency = 1f;
        [SerializeField] private float flashDuration = 0.2f;
        [SerializeField] private float holdDuration = 0.5f;
        [SerializeField] private float fadeDuration = 1f;

        [SerializeField] private CanvasGroup canvasGroup;

        private Sequence _sequence;

        private void Awake()
        {
            canvasGroup.alpha = 0f;
        }

        [Button("Play Effect", 18f, true, true)]
        public void PlayEffect()
        {
            canvasGroup.alpha = 1f;
            // Stopping the previous sequence keeps a replay from stacking a second punch and fade
            // on the same scale and alpha.
            _sequence.Stop();
            _sequence = Sequence.Create()
                .Chain(Tween.PunchScale(transform, strength, flashDuration, flashFrequency, true))
                .Chain(Tween.Delay(holdDuration))
                .Chain(Tween.Alpha(canvasGroup, 0, fadeDuration));
        }
    }
}
