// Stand-in for PrimeTween.Tween's static tweens (PrimeTween): each sets the target's end value at once; shakes and punches end where they began.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PrimeTween
{
    public partial struct Tween
    {
        public static Tween Custom(float startValue, float endValue, float duration, Action<float> onValueChange, Ease ease = Ease.Default)
        {
            // Only the end value is passed, once and before Custom returns; PrimeTween calls
            // onValueChange across the duration with eased values from startValue to endValue.
            onValueChange(endValue);
            return default;
        }

        public static Tween Custom(UnityEngine.Color startValue, UnityEngine.Color endValue, float duration, Action<UnityEngine.Color> onValueChange, Ease ease = Ease.Default)
        {
            onValueChange(endValue);
            return default;
        }

        public static Tween Custom<T>(T target, float startValue, float endValue, float duration, Action<T, float> onValueChange, Ease ease = Ease.Default)
            where T : class
        {
            onValueChange(target, endValue);
            return default;
        }

        public static Tween Delay(float duration, Action onComplete = null, bool useUnscaledTime = false, bool warnIfTargetDestroyed = true)
        {
            // onComplete runs before Delay returns; PrimeTween runs it once the duration has
            // passed.
            onComplete?.Invoke();
            return default;
        }

        public static Tween Alpha(CanvasGroup target, float endValue, float duration, Ease ease = Ease.Default)
        {
            target.alpha = endValue;
            return default;
        }

        public static Tween Alpha(CanvasGroup target, float startValue, float endValue, float duration, Ease ease = Ease.Default)
        {
            target.alpha = endValue;
            return default;
        }

        public static Tween Alpha(Graphic target, float endValue, float duration, Ease ease = Ease.Default)
        {
            var c = target.color;
            c.a = endValue;
            target.color = c;
            return default;
        }

        public static Tween Alpha(Graphic target, float startValue, float endValue, float duration, Ease ease = Ease.Default)
            => Alpha(target, endValue, duration, ease);

        public static Tween Color(Graphic target, UnityEngine.Color endValue, float duration, Ease ease = Ease.Default)
        {
            target.color = endValue;
            return default;
        }

        public static Tween UIFillAmount(Image target, float endValue, float duration, Ease ease = Ease.Default)
        {
            target.fillAmount = endValue;
            return default;
        }

        public static Tween AudioVolume(AudioSource target, float endValue, TweenSettings settings)
        {
            target.volume = endValue;
            return default;
        }

        public static Tween Position(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
        {
            target.position = endValue;
            return default;
        }

        public static Tween PositionX(Transform target, float endValue, float duration, Ease ease = Ease.Default)
        {
            var p = target.position;
            p.x = endValue;
            target.position = p;
            return default;
        }

        public static Tween LocalPosition(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default)
        {
            target.localPosition = endValue;
            return default;
        }

        public static Tween LocalEulerAngles(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default)
        {
            target.localEulerAngles = endValue;
            return default;
        }

        public static Tween Rotation(Transform target, Quaternion endValue, float duration, Ease ease = Ease.Default)
        {
            target.rotation = endValue;
            return default;
        }

        public static Tween Scale(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
        {
            target.localScale = endValue;
            return default;
        }

        public static Tween Scale(Transform target, float startValue, float endValue, float duration, Ease ease = Ease.Default)
        {
            target.localScale = Vector3.one * endValue;
            return default;
        }

        /// <summary>
        /// The target is left untouched; PrimeTween moves it for the duration and then brings it
        /// back to where it began.
        /// </summary>
        public static Tween PunchScale(Transform target, Vector3 strength, float duration, float frequency = 10, bool enableFalloff = true) => default;

        /// <summary>
        /// As with PunchScale, nothing moves here.
        /// </summary>
        public static Tween ShakeLocalPosition(Transform target, Vector3 strength, float duration, float frequency = 10) => default;

        public static Tween ShakeCamera(Camera camera, float strength, float duration = 0.5f, float frequency = 10) => default;
    }
}
