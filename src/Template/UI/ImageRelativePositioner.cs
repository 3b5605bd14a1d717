using UnityEngine;

namespace Template.UI
{
    // Keeps this element at a normalized position (0..1 on each axis) inside a reference image, whatever the image's size.
    public class ImageRelativePositioner : MonoBehaviour
    {
        [SerializeField] private RectTransform referenceImage;

        public Vector2 normalizedLayout;

        private void OnEnable()
        {
            UpdateLayout();
        }

        /// <summary>
        /// Runs every frame after Update, so the element follows any change in the image's size.
        /// </summary>
        private void LateUpdate()
        {
            UpdateLayout();
        }

        public void UpdateLayout()
        {
            if (referenceImage == null)
            {
                return;
            }

            Rect rect = referenceImage.rect;
            // (0,0) is the image's bottom-left and (1,1) its top-right; (0.5, 0.25) in a 200x100
            // rect centred on its pivot gives local (0, -25).
            Vector2 localPoint = rect.min + Vector2.Scale(rect.size, normalizedLayout);
            transform.position = referenceImage.TransformPoint(localPoint);
        }
    }
}
