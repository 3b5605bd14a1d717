/*
 * Animates a public float property on a component, by default a CanvasGroup's alpha, from 0 to 1
 * or from 1 to 0. The property is found by reflection in Awake, and if it is not found every fade
 * does nothing. Each lifecycle trigger picks fade in, fade out or none. Fade sets the start value
 * at once, waits a delay scaled by sibling index, then tweens with PrimeTween.
 */
using System;
using System.Reflection;
using PrimeTween;
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class GenericFader : MonoBehaviour
    {
        [Header("Timing")] 
        [SerializeField] float fadeDuration = 0.5f;
        [SerializeField] string targetProperty = "alpha";
        
        [Header("Triggers")]
        [SerializeField] FadeType onAwake;
        [SerializeField] FadeType onEnable;
        [SerializeField] FadeType onStart;
        [SerializeField] float fixedDelay;
        [SerializeField] float perSiblingIndexDelay;

        [Header("Target")]
        [SerializeField] Component targetComponent;

        /// <summary>
        /// Stays null when the target or the property is missing; Fade and SetPropertyValue check
        /// it before use.
        /// </summary>
        PropertyInfo propertyInfo;
        
        void Awake()
        {
            if (targetComponent == null)
            {
                targetComponent = GetComponent<CanvasGroup>();
            }

            if (targetComponent != null && !string.IsNullOrEmpty(targetProperty))
            {
                propertyInfo = targetComponent.GetType().GetProperty(targetProperty, BindingFlags.Instance | BindingFlags.Public);
                if (propertyInfo == null)
                {
                    Debug.LogError($"Property '{targetProperty}' not found on component '{targetComponent.GetType().Name}'");
                    // Skips the onAwake fade; later triggers still run but do nothing.
                    return;
                }
            }
            HandleFade(onAwake);
        }

        void OnEnable()
        {
            // On first activation Unity calls Awake, then OnEnable, then Start, so all three
            // triggers can fire in that order.
            HandleFade(onEnable);
        }

        void Start()
        {
            HandleFade(onStart);
        }
        
        void HandleFade(FadeType fadeType)
        {
            switch (fadeType)
            {
                case FadeType.FadeIn:
                    Fade(0, 1, fadeDuration);
                    break;
                case FadeType.FadeOut:
                    Fade(1, 0, fadeDuration);
                    break;
                case FadeType.None:
                    return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fadeType), fadeType, null);
            }
        }
        
        public void Fade(float startValue, float endValue, float duration)
        {
            if (propertyInfo == null) return;
            
            // Applied before the delay so the target shows the start state while it waits, for
            // example hidden before a fade in.
            SetPropertyValue(startValue);

            // For example, fixedDelay 0.1 and perSiblingIndexDelay 0.05 on the fourth child (index
            // 3) give 0.1 + 0.05 × 3 = 0.25 seconds.
            var delay = fixedDelay + (perSiblingIndexDelay * transform.GetSiblingIndex());

            void DelayCompleted()
            {
                FadeInternal(startValue, endValue, duration);
            }

            if (delay > Mathf.Epsilon)
            {
                Tween.Delay(delay,DelayCompleted);
            }
            else
            {
                DelayCompleted();
            }
        }

        void FadeInternal(float startValue, float endValue, float duration) {
            Tween.Custom(startValue, endValue, duration, SetPropertyValue);
        }
        
        void SetPropertyValue(float value)
        {
            if (propertyInfo != null && targetComponent != null)
            {
                // The property must accept a float, since the value is always set as one.
                propertyInfo.SetValue(targetComponent, value);
            }
        }
        
        enum FadeType
        {
            None,
            FadeIn,
            FadeOut
        }
    }
}
