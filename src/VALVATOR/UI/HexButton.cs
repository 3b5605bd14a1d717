/*
 * Adds an optional click cooldown to a PolygonButton. While enabled it listens to the button's
 * clicks. A click within cooldownDuration of the last accepted click raises onDisabledClick
 * instead of onClick. An accepted click swaps in the cooldown colours and tweens the outline fill
 * from 0 to 1, then restores the original colours.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class HexButton : MonoBehaviour
    {
        [SerializeField] private PolygonButton polygonButton;
        [SerializeField] private Image outline;
        
        [Header("Cooldown Settings")]
        [SerializeField] private float cooldownDuration;
        [SerializeField] private ColorBlock cooldownColorBlock;
        
        [Header("Events")]
        public UnityEvent onClick;
        public UnityEvent onDisabledClick;

        public PolygonButton Button => polygonButton;
        
        /// <summary>
        /// Starts far in the past so that the first click is never inside the cooldown window.
        /// </summary>
        private float _lastClickTime = -1000f;
        private ColorBlock _originalColorBlock = ColorBlock.defaultColorBlock;

        private void OnEnable()
        {
            polygonButton.onClick.AddListener(OnPolygonButtonClick);
            // Captured on every enable, so the colours present at that moment are the ones that
            // EndCooldown and OnDisable restore.
            _originalColorBlock = polygonButton.ColorBlock;
        }

        private void OnDisable()
        {
            polygonButton.onClick.RemoveListener(OnPolygonButtonClick);
            polygonButton.ColorBlock = _originalColorBlock;
        }

        private void OnPolygonButtonClick()
        {
            if (cooldownDuration > 0)
            {
                // Example: with a 2 s cooldown and the last click at 10 s, a click at 11.5 s gives
                // 1.5 elapsed and is rejected. A click at 12 s passes.
                float elapsed = Time.time - _lastClickTime;
                if (elapsed < cooldownDuration)
                {
                    onDisabledClick?.Invoke();
                    return;
                }

                StartCooldown();
            }

            onClick?.Invoke();
            // Only accepted clicks reach this line, so repeated rejected clicks do not extend the
            // cooldown.
            _lastClickTime = Time.time;
        }

        public void SetCooldown(float value)
        {
            cooldownDuration = Mathf.Max(0, value);
        }

        private void StartCooldown()
        {
            polygonButton.ColorBlock = cooldownColorBlock;
            
            Tween.Custom(0, 1f, cooldownDuration, value =>
            {
                outline.fillAmount = value;
            }).OnComplete(EndCooldown, true);
        }

        private void EndCooldown()
        {
            outline.fillAmount = 1f;
            polygonButton.ColorBlock = _originalColorBlock;
        }
    }
}
