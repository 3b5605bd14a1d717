/*
 * Opens and closes a help overlay by tweening an image mask's fill amount from 0 to 1 and back. It
 * is driven by the CrewStationHelpOverlayChanged signal or by editor buttons. The close button
 * does not hide the overlay directly; it dispatches the signal with false, so this and every other
 * listener react the same way.
 */
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using deVoid.Utils;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class CrewStationHelpUi : MonoBehaviour
    {
        [SerializeField] private float transitionDuration = 0.5f;
        [SerializeField] private Image mask;
        [SerializeField] private Button closeButton;

        /// <summary>
        /// Holds the running fill tween so Show and Hide can stop it before starting the opposite
        /// one.
        /// </summary>
        private Tween _tween;

        private void Awake()
        {
            Signals.Get<CrewStationHelpOverlayChanged>().AddListener(OnHelpOverlayChanged);
            closeButton.onClick.AddListener(OnCloseButton);
        }

        private void OnDestroy()
        {
            Signals.Get<CrewStationHelpOverlayChanged>().RemoveListener(OnHelpOverlayChanged);
            closeButton.onClick.RemoveListener(OnCloseButton);
        }

        private void Start()
        {
            // The overlay starts fully unfilled and inactive, so the first Show animates from
            // empty.
            mask.fillAmount = 0;
            mask.gameObject.SetActive(false);
        }

        private void OnHelpOverlayChanged(bool value)
        {
            if (value) {
                Show();
            } else {
                Hide();
            }
        }

        [Button("Show")] public void Show()
        {
            mask.gameObject.SetActive(true);
            // Stopping the previous tween first keeps two tweens from driving the fill amount at
            // the same time.
            _tween.Stop();
            _tween = Tween.UIFillAmount(mask, 1f, transitionDuration, Ease.OutQuad);
        }
        
        [Button("Hide")] public void Hide()
        {
            _tween.Stop();
            // The mask is deactivated only after the fill reaches zero, so the closing animation
            // stays visible until it ends.
            _tween = Tween.UIFillAmount(mask, 0f, transitionDuration, Ease.OutQuad)
                .OnComplete(() => { mask.gameObject.SetActive(false); });
        }

        private static void OnCloseButton()
        {
            Signals.Get<CrewStationHelpOverlayChanged>().Dispatch(false);
        }
    }
}
