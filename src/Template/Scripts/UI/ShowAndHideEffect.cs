/*
 * Animates a UI element in and out by tweening a RectTransform's uniform scale and a CanvasGroup's
 * alpha with PrimeTween, using separate start and end settings for each direction. Show makes the
 * element visible and interactive first, then animates. Hide animates first and deactivates the
 * target object only after the hide duration. Without a target object, Hide instead turns off the
 * CanvasGroup's raycasts and interaction at that point. A later Show can cancel the pending hide
 * completion, and both directions report start and finish through UnityEvents and C# events.
 */
using System;
using EditorAttributes;
using PrimeTween;
using UnityEngine;
using UnityEngine.Events;

namespace Template.Scripts.UI
{
    public class ShowAndHideEffect : MonoBehaviour
    {
        [SerializeField] private EffectSettings showSettings;

        [SerializeField]
        [Space(10)]
        private EffectSettings hideSettings;

        [Header("References")]
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private GameObject targetGameObject;

        [Header("Advanced")]
        [SerializeField] private bool useCurrentStateAsStartValue;

        /// <summary>
        /// Holds the delayed hide completion so Show can stop it, which keeps an earlier Hide from
        /// deactivating an element that has since been shown again.
        /// </summary>
        private Tween hideDelayTween;

        [Button("Show")]
        public void Show(bool showImmediately = false)
        {
            onShowStarted?.Invoke();

            // Stopping the running tweens on both targets first keeps a half-finished hide
            // animation from competing with the show animation.
            hideDelayTween.Stop();
            if (rectTransform != null) Tween.StopAll(rectTransform);
            if (canvasGroup != null) Tween.StopAll(canvasGroup);

            // A target object takes precedence; the CanvasGroup flags are only touched when no
            // target object is set.
            if (targetGameObject != null)
            {
                targetGameObject.SetActive(true);
            }
            else if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = true;
                canvasGroup.interactable = true;
            }

            if (showImmediately)
            {
                if (rectTransform != null)
                {
                    // Scale is uniform, so an endScale of 1 gives (1, 1, 1).
                    rectTransform.localScale = Vector3.one * showSettings.endScale;
                }

                if (canvasGroup != null)
                {
                    canvasGroup.alpha = showSettings.endAlpha;
                }

                onShowFinished?.Invoke();
                OnShow?.Invoke();
                return;
            }

            if (rectTransform != null)
            {
                // With useCurrentStateAsStartValue the x component of the current scale is the
                // start value, so a Show that interrupts a Hide continues from where the Hide
                // stopped.
                var scaleStart = useCurrentStateAsStartValue ? rectTransform.localScale.x : showSettings.startScale;
                // When start and end already match, no tween is started, but the finished
                // callbacks still wait the full duration.
                if (!Mathf.Approximately(scaleStart, showSettings.endScale))
                {
                    Tween.Scale(rectTransform, scaleStart, showSettings.endScale, showSettings.duration, showSettings.ease);
                }
            }

            if (canvasGroup != null)
            {
                // Example: a Hide stopped at alpha 0.4, then a Show with endAlpha 1, fades from
                // 0.4 to 1 over the whole duration.
                var alphaStart = useCurrentStateAsStartValue ? canvasGroup.alpha : showSettings.startAlpha;
                if (!Mathf.Approximately(alphaStart, showSettings.endAlpha))
                {
                    Tween.Alpha(canvasGroup, alphaStart, showSettings.endAlpha, showSettings.duration);
                }
            }

            // Completion is timed by a separate delay of the same length, so it fires even when
            // neither tween was started.
            Tween.Delay(showSettings.duration, () =>
            {
                onShowFinished?.Invoke();
                OnShow?.Invoke();
            });
        }

        [Button("Hide")]
        public void Hide(bool hideImmediately = false)
        {
            // If the target game object is already inactive, do nothing
            if (targetGameObject != null && !targetGameObject.activeSelf)
            {
                return;
            }

            // Only the target object's active state is checked, so with no target object Hide
            // always runs.
            onHideStarted?.Invoke();

            if (hideImmediately)
            {
                if (rectTransform != null)
                {
                    rectTransform.localScale = Vector3.one * hideSettings.endScale;
                }

                if (canvasGroup != null)
                {
                    canvasGroup.alpha = hideSettings.endAlpha;
                }

                // Callbacks fire before deactivation, in the order OnHide then onHideFinished,
                // which is the reverse of Show's order.
                OnHide?.Invoke();
                onHideFinished?.Invoke();
                if (targetGameObject != null)
                {
                    targetGameObject.SetActive(false);
                }
                else if (canvasGroup != null)
                {
                    canvasGroup.blocksRaycasts = false;
                    canvasGroup.interactable = false;
                }

                return;
            }

            if (rectTransform != null)
            {
                var scaleStart = useCurrentStateAsStartValue ? rectTransform.localScale.x : hideSettings.startScale;
                if (!Mathf.Approximately(scaleStart, hideSettings.endScale))
                {
                    Tween.Scale(rectTransform, scaleStart, hideSettings.endScale, hideSettings.duration, hideSettings.ease);
                }
            }

            if (canvasGroup != null)
            {
                var alphaStart = useCurrentStateAsStartValue ? canvasGroup.alpha : hideSettings.startAlpha;
                if (!Mathf.Approximately(alphaStart, hideSettings.endAlpha))
                {
                    Tween.Alpha(canvasGroup, alphaStart, hideSettings.endAlpha, hideSettings.duration, hideSettings.ease);
                }
            }

            // The delay is stored so that Show can cancel it; deactivation happens only once
            // hideSettings.duration has elapsed.
            hideDelayTween = Tween.Delay(hideSettings.duration, () =>
            {
                OnHide?.Invoke();
                onHideFinished?.Invoke();
                if (targetGameObject != null)
                {
                    targetGameObject.SetActive(false);
                }
                else if (canvasGroup != null)
                {
                    canvasGroup.blocksRaycasts = false;
                    canvasGroup.interactable = false;
                }
            });
        }

        /// <summary>
        /// Unset scale and alpha fields are 0, so an unconfigured endScale shrinks the element to
        /// nothing.
        /// </summary>
        [Serializable]
        private class EffectSettings
        {
            public float startAlpha;
            public float endAlpha;
            public float startScale;
            public float endScale;
            public float duration = 0.1f;
            public Ease ease = Ease.Linear;
        }

        public event Action OnShow;
        public event Action OnHide;

        public UnityEvent onShowStarted;
        public UnityEvent onShowFinished;

        public UnityEvent onHideStarted;
        public UnityEvent onHideFinished;
    }
}
