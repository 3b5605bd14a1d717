/*
 * Scrolls upper-cased text leftward in an endless loop using three identical labels. OnEnable
 * nests each trailing label under the one before it, sizes all three through SetText and starts a
 * per-frame loop that moves only the leading label, the others riding along as children. OnDisable
 * cancels the loop, and each enable cancels any earlier token so one loop runs at a time.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI
{
    public class TickerTape : MonoBehaviour
    {
        [Header("Scene References")]
        [SerializeField] private RectTransform container;

        [SerializeField] private TextMeshProUGUI leadingText;
        [SerializeField] private TextMeshProUGUI trailingText;
        [SerializeField] private TextMeshProUGUI trailingText2;
        [SerializeField] private string text = "Performing System Diagnostics";
        [SerializeField] private float scrollSpeed = 20;
        [SerializeField] private float extraGapPixels = 100;
        
        private float _segmentWidth = 1;
        private float _segmentWidthBeyondContainer;
        private float _containerWidth = 1;
        private float _scrollPosition;
        private Vector3 _startPosition = Vector3.zero;
        private CancellationTokenSource _scrollCts;
        
        private void OnEnable()
        {
            trailingText2.rectTransform.SetParent(trailingText.rectTransform);
            trailingText2.rectTransform.anchorMin = new Vector2(1, 0.5f);
            trailingText2.rectTransform.localScale = Vector3.one;
            trailingText.rectTransform.SetParent(leadingText.rectTransform);
            trailingText.rectTransform.anchorMin = new Vector2(1, 0.5f);
            trailingText.rectTransform.localScale = Vector3.one;
            SetText(text);

            _scrollCts?.Cancel();
            _scrollCts?.Dispose();
            _scrollCts = new CancellationTokenSource();
            MarqueeScrollAsync(_scrollCts.Token).Forget();
        }

        private void OnDisable()
        {
            _scrollCts?.Cancel();
            _scrollCts?.Dispose();
            _scrollCts = null;
        }

        public void SetText(string newText)
        {
            _scrollPosition = 0;
            text = newText.ToUpper();
            _containerWidth = container.rect.width;
            var preferredSize = leadingText.GetPreferredValues(text);
            var preferredWidth = preferredSize.x + extraGapPixels;
            // Each segment is at least the container width. Example: container 500 and text 700
            // plus gap 100 give segment 800 with 300 beyond the container; text 200 gives segment
            // 500 with 0 beyond.
            _segmentWidth = Mathf.Max(_containerWidth, preferredWidth);
            _segmentWidthBeyondContainer = Mathf.Max(0, _segmentWidth - _containerWidth);
            leadingText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _segmentWidth);
            trailingText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _segmentWidth);
            trailingText2.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _segmentWidth);
            leadingText.text = text;
            trailingText.text = text;
            trailingText2.text = text;
            // Y and Z of the leading label are kept from here; only X is driven by the loop.
            _startPosition = leadingText.transform.localPosition;
        }

        private async UniTaskVoid MarqueeScrollAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // With segment 800 and beyond 300, x runs from -300 down to -1100 and then jumps
                // back by exactly one segment width.
                leadingText.rectTransform.localPosition = new Vector3(-_scrollPosition % _segmentWidth - _segmentWidthBeyondContainer, _startPosition.y, _startPosition.z);
                // scrollSpeed is in local units per second; at 20 and 60 frames per second that is
                // about 0.33 per frame.
                _scrollPosition += scrollSpeed * Time.deltaTime;

                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }
        }
        
        /// <summary>
        /// Lets the sizing be applied from the Inspector's context menu outside Play mode.
        /// </summary>
        [ContextMenu("Initialize Inspector")]
        private void InitInspector()
        {
            SetText(text);
        }
    }
}
