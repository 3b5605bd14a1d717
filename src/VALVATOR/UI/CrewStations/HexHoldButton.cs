/*
 * Turns a PolygonButton into a press-and-hold control. Pointer down starts filling windUpOutline
 * each frame, and releasing early drains it back at the same rate. Holding for windUpDuration
 * fires onClick. After a completed hold, an optional cooldown swaps in cooldownColorBlock and
 * tweens the outline fill from 0 to 1; a press during that span raises onDisabledClick instead of
 * starting a new wind-up. The button's own colour block is captured on enable so Reset and the end
 * of a cooldown can restore it.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class HexHoldButton : MonoBehaviour
    {
        [SerializeField] private PolygonButton polygonButton;

        [Header("Cooldown Settings")]
        [SerializeField] private Image outline;
        [SerializeField] private float cooldownDuration;
        [SerializeField] private ColorBlock cooldownColorBlock;

        [Header("Wind-Up")]
        [SerializeField] private Image windUpOutline;
        [SerializeField] private float windUpDuration = 1f;

        [Header("Events")]
        public UnityEvent onClick;
        public UnityEvent onDisabledClick;
        public UnityEvent onPointerDown;

        /// <summary>
        /// Starts far in the past so the first press is not treated as falling inside a cooldown of
        /// under 1000 seconds.
        /// </summary>
        private float _lastClickTime = -1000f;
        private ColorBlock _originalColorBlock = ColorBlock.defaultColorBlock;

        public bool _windingUp;
        public float _windUpTimer;

        public PolygonButton Button => polygonButton;

        private void OnEnable()
        {
            polygonButton.onPointerDown.AddListener(OnPointerDown);
            polygonButton.onPointerUp.AddListener(OnPointerUp);
            _originalColorBlock = polygonButton.ColorBlock;
            Reset();
        }

        private void OnDisable()
        {
            polygonButton.onPointerDown.RemoveListener(OnPointerDown);
            polygonButton.onPointerUp.RemoveListener(OnPointerUp);
            Reset();
        }

        private void Update()
        {
            // A released hold keeps its progress. With windUpDuration 1, holding for 0.4 s leaves
            // the fill at 0.4, which then drains over the next 0.4 s; pressing again before it
            // empties resumes from the remaining value.
            if (_windingUp)
            {
                _windUpTimer += Time.deltaTime;
                windUpOutline.fillAmount = _windUpTimer / windUpDuration;
                if (_windUpTimer >= windUpDuration)
                {
                    _windingUp = false;
                    OnWindUpComplete();
                }
            }
            else if (_windUpTimer > 0f)
            {
                _windUpTimer -= Time.deltaTime;
                windUpOutline.fillAmount = _windUpTimer / windUpDuration;
            }
        }

        private void OnPointerDown()
        {
            // The lockout is measured from the last completed hold. With cooldown 2 and a hold
            // that finished at t=10, presses are rejected until t=12.
            if (cooldownDuration > 0f && Time.time - _lastClickTime < cooldownDuration)
            {
                onDisabledClick?.Invoke();
                return;
            }

            onPointerDown?.Invoke();
            _windingUp = true;
        }

        private void OnPointerUp()
        {
            _windingUp = false;
        }

        private void OnWindUpComplete()
        {
            _windUpTimer = 0f;
            _windingUp = false;
            windUpOutline.fillAmount = 0f;

            if (cooldownDuration > 0f) StartCooldown();

            onClick?.Invoke();
            // The cooldown clock starts only after the onClick listeners have run.
            _lastClickTime = Time.time;
        }

        public void Reset()
        {
            _windingUp = false;
            _windUpTimer = 0f;
            windUpOutline.fillAmount = 0f;
            polygonButton.ColorBlock = _originalColorBlock;
        }

        public void SetCooldown(float value)
        {
            cooldownDuration = Mathf.Max(0f, value);
        }

        public void SetWindUpDuration(float value)
        {
            windUpDuration = Mathf.Max(0f, value);
        }

        private void StartCooldown()
        {
            polygonButton.ColorBlock = cooldownColorBlock;

            Tween.Custom(0f, 1f, cooldownDuration,
                x => { outline.fillAmount = x; },
                Ease.Default).OnComplete(EndCooldown);
        }

        private void EndCooldown()
        {
            outline.fillAmount = 1f;
            polygonButton.ColorBlock = _originalColorBlock;
        }
    }
}
