/*
 * Draws one straight line between two star map locations. Each location's relative position is
 * placed inside the container rect, with the origin at the rect's centre. Populate sets the
 * renderer's single segment and enables it, while Hide or a null location disables the line.
 */
using System.Collections.Generic;
using VALVATOR.CoreTypes.Universe;
using UnityEngine.UI.Extensions;
using UnityEngine;
using UnityUtilities;

namespace VALVATOR.UI.CrewStations.Hyperdrive
{
    public class StarMapConnectionUi : MonoBehaviour
    {
        [SerializeField] private RectTransform container;
        [SerializeField] private UILineRenderer lineRenderer;

        public void Populate(Location from, Location to)
        {
            if (from == null || to == null)
            {
                Debug.LogError("Cannot populate star map connection UI with null locations");
                lineRenderer.enabled = false;
                return;
            }
            {
                var startPoint = GetPointForNormalizedPosition(from.relativePosition);
                var endPoint = GetPointForNormalizedPosition(to.relativePosition);
                // Replaces any previous segment list with one two-point segment.
                lineRenderer.Segments = new List<Vector2[]> { new[] { startPoint, endPoint } };
                lineRenderer.enabled = true;
            }
        }

        public void Hide()
        {
            lineRenderer.enabled = false;
        }

        private Vector2 GetPointForNormalizedPosition(Vector2 normalizedPosition)
        {
            var halfWidth = container.rect.width * 0.5f;
            var halfHeight = container.rect.height * 0.5f;

            // The source range is 0..1 and the target range is the centred half-extent, so for a
            // container 400 wide, x targets -200..200.
            var x = MathHelper.MapClamped(normalizedPosition.x, 0, 1, -halfWidth, halfWidth);
            var y = MathHelper.MapClamped(normalizedPosition.y, 0, 1, -halfHeight, halfHeight);

            return new Vector2(x, y);
        }
    }
}
