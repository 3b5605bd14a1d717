/*
 * Maps a 0–1 value to the RectTransform's width between minWidth and maxWidth, keeping its height;
 * with the defaults, 0.5 gives 2 + 0.5 × 98 = 51, and since Mathf.Lerp clamps, values outside 0–1
 * give the min or max width.
 */
using VALVATOR.CoreTypes.Messaging;
using UnityEngine;
using PrimeTween;

namespace VALVATOR.UI
{
    public class WidthLerper : MonoBehaviour
    {
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private float minWidth = 2;
        [SerializeField] private float maxWidth = 100;

        public void SetNormalizedWidth(float value)
        {
            float width = Mathf.Lerp(minWidth, maxWidth, value);
            rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
        }
    }
}
