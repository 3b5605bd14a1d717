/*
 * Makes one UI element copy the look of a sensor blip or spawn tray item, then lets callers show,
 * hide, move and scale it. The copy takes the source's sprite, size, scale, gradient keys and
 * rotation. The other methods use the RectTransform cached in Awake, so they depend on Awake
 * having run first.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI
{
    public class DragToMoveIndicator : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private Gradient2 gradient;

        private RectTransform _rectTransform;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
        }

        internal void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        internal void CopyFromBlip(FdSensorBlipUi blip)
        {
            image.sprite = blip.Image.sprite;
            _rectTransform.sizeDelta = blip.RectTransform.sizeDelta;
            _rectTransform.localScale = blip.RectTransform.localScale;
            // SetKeys copies the source's key arrays into this object's own gradient, so later
            // changes to the source gradient are not picked up.
            gradient.EffectGradient.SetKeys(blip.Gradient.EffectGradient.colorKeys, blip.Gradient.EffectGradient.alphaKeys);
            // eulerAngles is world-space rotation, so the indicator matches the source's on-screen
            // angle even under differently rotated parents.
            transform.eulerAngles = blip.transform.eulerAngles;
        }

        internal void CopyFromBlip(FdSpawnTrayItemUi item)
        {
            // The tray item may have no Image; in that case the sprite is cleared rather than left
            // over from an earlier copy.
            image.sprite = item.Image != null ? item.Image.sprite : null;
            _rectTransform.sizeDelta = item.RectTransform.sizeDelta;
            _rectTransform.localScale = item.RectTransform.localScale;
            gradient.EffectGradient.SetKeys(item.Gradient.EffectGradient.colorKeys, item.Gradient.EffectGradient.alphaKeys);
            transform.eulerAngles = item.transform.eulerAngles;
        }

        internal void SetAnchoredPosition(Vector2 anchoredPosition)
        {
            _rectTransform.anchoredPosition = anchoredPosition;
        }

        internal void SetLocalScale(Vector3 scale)
        {
            _rectTransform.localScale = scale;
        }
    }
}
