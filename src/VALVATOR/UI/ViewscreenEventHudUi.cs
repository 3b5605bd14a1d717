/*
 * Runs one event entry on the viewscreen stack: Populate resets its timers, sets the text and
 * style and marks it active. Update then fades it over its lifetime, and RefreshSiblingIndex,
 * called by the manager, tweens it to the slot for its sibling index. Its visible opacity is the
 * product of a slot alpha and a lifetime alpha. It returns itself to the manager's pool when the
 * lifetime alpha reaches zero or when it finishes moving into the last slot, clearing _active
 * first so later calls ignore it.
 */
using System;
using System.Globalization;
using AYellowpaper.SerializedCollections;
using VALVATOR.CoreTypes;
using EditorAttributes;
using PrimeTween;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class ViewscreenEventHudUi : MonoBehaviour
    {
        [SerializeField] private ViewscreenEventHudManager viewscreenEventHudManager;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private Image icon;
        
        [Space(10)]
        [SerializeField] private SerializedDictionary<string, HudStyle> styles = new();
        [SerializeField] private float transitionDuration = .5f;
        [SerializeField] private Ease ease = Ease.Linear;
        /// <summary>
        /// Total seconds from Populate until the entry is returned to the pool, if it is not pushed
        /// out of the stack first.
        /// </summary>
        [SerializeField] private float maxLifetime = 30;
        [SerializeField] private float fullOpacityTime = 5;
        [SerializeField] private bool capitalize = true;
        
        [Space(10)]
        [SerializeField, ReadOnly] private int siblingIndex;
        
        // Prominence alpha comes from the current position in the stack
        private float _prominenceAlpha = 1f;
        // lifetime alpha is a float between 1 and 0 based on the maxLifetime and fullOpacityTime
        private float _lifetimeAlpha = 1f;
        
        Tween _positionTween;
        Tween _scaleTween;
        Tween _alphaTween;
        
        bool _active;
        float _spawnTime;

        void OnDisable()
        {
            StopTweens();
        }
        
        void Update()
        {
            if(!_active)
                return;

            float age = Time.time - _spawnTime;
            float fadeDuration = maxLifetime - fullOpacityTime;
            // Example with the defaults: fadeDuration is 30 - 5 = 25, so at age 17.5 the alpha is
            // 1 - 12.5 / 25 = 0.5, and from age 30 on it clamps to 0.
            _lifetimeAlpha = age < fullOpacityTime? 1f : 1f - Mathf.Clamp01((age - fullOpacityTime) / fadeDuration);

            // _prominenceAlpha may be mid-tween from RefreshSiblingIndex, so the two alphas are
            // multiplied again every frame.
            canvasGroup.alpha = _prominenceAlpha * _lifetimeAlpha;

            if(_lifetimeAlpha <= 0)
            {
                // Cleared before ReturnToPool so the manager's refresh and any pending
                // OnTransitionComplete skip this item.
                _active = false;
                viewscreenEventHudManager.ReturnToPool(this);
            }
        }

        internal void Populate(string type, string value)
        {
            // reset the age properties
            _prominenceAlpha = 1;
            _lifetimeAlpha = 1;
            canvasGroup.alpha = 1;
            _spawnTime = Time.time;
            
            // Brackets are removed after upper-casing, so the bracket characters are matched as
            // they are; then the text is set.
            string processedValue = capitalize? value.ToUpper(CultureInfo.CurrentCulture) : value;
            processedValue = TextUtility.RemoveBracketedText(processedValue);
            text.SetText(processedValue);

            // Style lookup lowercases the type, so "Warning" and "warning" share the "warning"
            // key.
            if(!styles.TryGetValue(type.ToLowerInvariant(), out HudStyle style))
                style = styles["info"];
            
            // A null style can only come from a null dictionary value; the early return leaves
            // _active false, so the entry neither ages nor moves.
            if (style == null)
            {
                Debug.LogError("No style found for type " + type);
                return;
            }
            
            text.color = style.color;
            icon.sprite = style.icon;
            icon.color = style.color;
            
            _active = true;
        }

        internal void RefreshSiblingIndex()
        {
            // Inactive or retired entries are skipped, so items just populated or still pooled
            // keep their place.
            if(!gameObject.activeInHierarchy || !_active)
                return;
            
            // If already moving, capture the current lerped position before resetting
            // so the transition restarts from where it actually is, not from scratch
            siblingIndex = transform.GetSiblingIndex();
            StopTweens();

            // Clamps to the last slot, so with 5 positions an entry at sibling index 7 goes to
            // slot 4, and it will retire there.
            int newSiblingIndex = Mathf.Clamp(siblingIndex, 0, viewscreenEventHudManager.Positions.Count - 1);
            var hudPosition = viewscreenEventHudManager.Positions[newSiblingIndex];

            Vector3 targetPosition = hudPosition.rectTransform.position;
            Vector3 targetScale = hudPosition.rectTransform.localScale;
            float alpha = hudPosition.alpha;

            // An entry already at its slot gets no scale or alpha tween; it goes straight to the
            // retirement check.
            if(transform.position != targetPosition)
            {
                // Only the position tween reports completion, so retirement timing follows the
                // move, not the scale or alpha change.
                _positionTween = Tween.Position(transform, targetPosition, transitionDuration, ease)
                    .OnComplete(this, target => target.OnTransitionComplete());
            }
            else
            {
                OnTransitionComplete();
                return;
            }

            if(transform.localScale != targetScale)
            {
                _scaleTween = Tween.Scale(transform, targetScale, transitionDuration, ease);
            }

            if(!Mathf.Approximately(_prominenceAlpha, alpha))
            {
                // The tween drives _prominenceAlpha, not the CanvasGroup, because Update combines
                // it with the lifetime alpha each frame.
                _alphaTween = Tween.Custom(
                    this,
                    startValue: _prominenceAlpha,
                    endValue: alpha,
                    duration: transitionDuration,
                    onValueChange: (target, newVal) => target._prominenceAlpha = newVal
                );
            }
        }

        void OnTransitionComplete()
        {
            if(!_active)
                return;

            // Landing in the last slot, or beyond it after the clamp, is how an entry leaves when
            // newer ones push it down.
            if(siblingIndex >= viewscreenEventHudManager.Positions.Count - 1)
            {
                _active = false;
                StopTweens();
                viewscreenEventHudManager.ReturnToPool(this);
            }
        }

        void StopTweens()
        {
            _positionTween.Stop();
            _scaleTween.Stop();
            _alphaTween.Stop();
        }
        
        [Serializable]
        public class HudStyle
        {
            public Sprite icon;
            
            public Color color;
        }
    }
}
