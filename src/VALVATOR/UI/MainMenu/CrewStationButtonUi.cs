/*
 * Animates one crew-station choice in the main menu and exposes its click event. Init stores the
 * details and starts Show without awaiting it. Show resets the button, sets its icon and colours,
 * then waits a delay based on sibling position. After that it reveals the icon, tweens the hex
 * fill and fades in the upper-cased name. Hide puts the fill and icon back to their blank state
 * for the next Show, and an editor button replays Show with the stored details.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config.CrewStations;
using EditorAttributes;
using PrimeTween;
using BitWave_Labs.AnimatedTextReveal;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace VALVATOR.UI.MainMenu
{
    public class CrewStationButtonUi : MonoBehaviour
    {
        [Header("Animation")]
        [SerializeField] private float siblingDelay          = 0.2f;
        [SerializeField] private float hexAnimationDuration  = 0.5f;

        [SerializeField] private TextMeshProUGUI crewStationName;
        [SerializeField] private PolygonButton button;
        [SerializeField] private Image hex;
        [SerializeField] private Image                                       icon;
        [SerializeField] private ShowAndHideEffect                           iconShowAndHideEffect;
        [SerializeField] private AnimatedTextReveal textReveal;
        [SerializeField] private Sprite fallbackIcon;

        [Header("Default Color Block")]
        [SerializeField] private ColorBlock defaultColorBlock;
        [Header("Unavailable Color Block")]
        [SerializeField] private ColorBlock unavailableColorBlock;
        
        /// <summary>
        /// Forwards to the underlying button's event, so listeners added here stay attached to that
        /// button.
        /// </summary>
        public UnityEvent OnClick => button.onClick;
        
        private CrewStationDetails _details;

        public void Init(CrewStationDetails details)
        {
            _details = details;
            Show(details).Forget();
        }

        private async UniTaskVoid Show(CrewStationDetails details)
        {
            crewStationName.SetText("");
            hex.fillAmount = 0;

            iconShowAndHideEffect.Hide(true);
            icon.sprite = details.stationSelectionSprite != null ? details.stationSelectionSprite : fallbackIcon;
            // A station already marked connected gets the unavailable colour block; one not
            // connected gets the default block.
            SetAvailable(!details.connected);
            
            // Activated before the delay, so the reset state shows at once and the sibling index
            // used below is read while active.
            gameObject.SetActive(true);

            // slight delay per each item
            await UniTask.Delay(TimeSpan.FromSeconds(siblingDelay * transform.GetSiblingIndex()));
            
            iconShowAndHideEffect.Show();

            // animate hex fill
            Tween.Custom(0f, 1f, hexAnimationDuration,
                         newVal => { hex.fillAmount = newVal; })
                 .OnComplete(() => hex.fillAmount = 1f, true);

            // The name is set just before the reveal so the fade animates the final upper-case
            // text.
            crewStationName.SetText(details.name.ToUpperInvariant());

            // animate text reveal
            await textReveal.FadeTextAsync(true);
        }
        
        public void Hide()
        {
            hex.fillAmount = 0;
            iconShowAndHideEffect.Hide(true);
            gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Uses the details from the most recent Init.
        /// </summary>
        [Button]
        private void Replay()
        {
            Show(_details).Forget();
        }

        internal void SetAvailable(bool value)
        {
            button.ColorBlock = value ? defaultColorBlock : unavailableColorBlock;
        }
    }
}
