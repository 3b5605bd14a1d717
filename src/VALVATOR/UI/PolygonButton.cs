/*
 * Turns a UI object into a button whose clickable area is the polygon of a PolygonCollider2D
 * instead of its whole rectangle. IsRaycastLocationValid lets the canvas raycast hit only inside
 * the polygon, and the pointer handlers test the same shape again before changing state or raising
 * onClick, onPointerDown and onPointerUp. The handlers keep two flags, pointer inside and pointer
 * down. UpdateVisualState turns those flags and interactable into one ColorBlock color and paints
 * it on the target graphic and any extra graphics. Each hit test maps the screen point into the
 * collider's local space and runs an even-odd crossing test on every path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VALVATOR.UI
{
    public class PolygonButton : MonoBehaviour, IPointerClickHandler, IEventSystemHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler, ICanvasRaycastFilter
    {
        [SerializeField]
        private Graphic targetGraphic;

        [SerializeField]
        private PolygonCollider2D polygonCollider;

        /// <summary>
        /// When set, the pointer handlers' hit tests pass a null camera, which is what a Screen
        /// Space - Overlay canvas needs. IsRaycastLocationValid does not read this flag.
        /// </summary>
        [SerializeField]
        private bool alwaysUseNullCamera;

        /// <summary>
        /// Extra graphics that receive the same state color; an entry that is the target graphic
        /// itself is skipped.
        /// </summary>
        [SerializeField]
        private List<Graphic> additionalTargetGraphics = new();

        [SerializeField]
        private ColorBlock colorBlock = ColorBlock.defaultColorBlock;

        [SerializeField]
        private bool interactable = true;

        [Space(10f)]
        public UnityEvent onClick;

        public UnityEvent onPointerDown;

        public UnityEvent onPointerUp;

        private bool _isPointerInside;

        private bool _isPointerDown;

        /// <summary>
        /// Camera picked by the most recent IsPointerInsidePolygon call and read only within that
        /// call.
        /// </summary>
        private Camera _eventCamera;

        public bool Interactable
        {
            get => interactable;
            // Recolors at once, so turning interactable off shows the disabled color without
            // waiting for a pointer event.
            set
            {
                interactable = value;
                UpdateVisualState();
            }
        }

        public ColorBlock ColorBlock
        {
            get => colorBlock;
            set
            {
                colorBlock = value;
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Falls back to an Image and a PolygonCollider2D on the same object. If either is still
        /// missing, the error is logged and the initial recolor is skipped.
        /// </summary>
        private void Awake()
        {
            if (targetGraphic == null)
            {
                targetGraphic = GetComponent<Image>();
            }

            if (targetGraphic == null)
            {
                Debug.LogError("[PolygonButton] TargetGraphic is null.");
                return;
            }

            if (polygonCollider == null)
            {
                polygonCollider = GetComponent<PolygonCollider2D>();
            }

            if (polygonCollider == null)
            {
                Debug.LogError("[PolygonButton] PolygonCollider is null.");
                return;
            }

            UpdateVisualState();
        }

        /// <summary>
        /// Disabled components receive no pointer events, so an exit or release during that time
        /// would be missed. Clearing both flags stops the button from coming back highlighted or
        /// pressed.
        /// </summary>
        private void OnEnable()
        {
            _isPointerInside = false;
            _isPointerDown = false;
            UpdateVisualState();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            // The pointer counts as inside only once the polygon contains it. If the flag is
            // already set, for example by OnPointerMove, there is nothing to repaint.
            if (!IsPointerInsidePolygon(eventData) || _isPointerInside)
            {
                return;
            }

            _isPointerInside = true;
            UpdateVisualState();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            if (!_isPointerInside)
            {
                return;
            }

            // Also clearing _isPointerDown means leaving while the button is held drops the
            // pressed color.
            _isPointerInside = false;
            _isPointerDown = false;
            UpdateVisualState();
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            // Re-testing on every move lets the hover state switch both ways as the pointer
            // crosses the polygon outline.
            bool flag = IsPointerInsidePolygon(eventData);

            if (flag && !_isPointerInside)
            {
                _isPointerInside = true;
                UpdateVisualState();
                return;
            }

            if (!flag && _isPointerInside)
            {
                _isPointerInside = false;
                // Leaving the polygon while held also cancels the pressed look, as OnPointerExit
                // does.
                _isPointerDown = false;
                UpdateVisualState();
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            // Only the left button presses the button; other buttons are ignored.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!IsPointerInsidePolygon(eventData))
            {
                return;
            }

            _isPointerDown = true;
            onPointerDown?.Invoke();
            UpdateVisualState();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // There is no polygon check here, so a left release clears the pressed state and
            // raises onPointerUp wherever the pointer now is.
            _isPointerDown = false;
            onPointerUp?.Invoke();
            UpdateVisualState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // onClick fires only if the release point is still inside the polygon.
            if (!IsPointerInsidePolygon(eventData))
            {
                return;
            }

            onClick?.Invoke();
        }

        /// <summary>
        /// Returns true when there is no collider or no RectTransform, so the whole rectangle then
        /// counts as the hit area.
        /// </summary>
        private bool IsPointerInsidePolygon(PointerEventData eventData)
        {
            if (polygonCollider == null)
            {
                return true;
            }

            if (alwaysUseNullCamera)
            {
                _eventCamera = null;
            }
            else
            {
                // Prefers the camera of the press and falls back to the camera recorded at pointer
                // enter.
                _eventCamera = eventData.pressEventCamera ?? eventData.enterEventCamera;
            }

            RectTransform rectTransform = base.transform as RectTransform;
            if (rectTransform == null)
            {
                return true;
            }

            // False when the screen point cannot be projected onto the rectangle's plane; the
            // point is then treated as outside.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, _eventCamera, out var localPoint))
            {
                return false;
            }

            // Goes from rect-local to world to collider-local, because GetPath returns vertices in
            // the collider's own space. This keeps the test correct when the collider sits on a
            // different transform.
            Vector2 point = polygonCollider.transform.InverseTransformPoint(rectTransform.TransformPoint(localPoint));
            return IsPointInPolygon(point);
        }

        /// <summary>
        /// Paths are combined as a union: the point counts if any single path contains it, so an
        /// inner path adds area rather than cutting a hole. A collider with no paths hits nothing.
        /// </summary>
        private bool IsPointInPolygon(Vector2 point)
        {
            if (polygonCollider == null || polygonCollider.pathCount == 0)
            {
                return false;
            }

            for (int i = 0; i < polygonCollider.pathCount; i++)
            {
                Vector2[] path = polygonCollider.GetPath(i);
                if (IsPointInPath(point, path))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Even-odd rule: a ray from the point toward +x crosses the outline an odd number of times
        /// only when the point is inside. For the square (0,0),(2,0),(2,2),(0,2) and the point
        /// (1,1), the two horizontal edges are skipped. The edge at x=2 gives crossingX 2, which is
        /// greater than 1, so it counts. The edge at x=0 gives 0 and does not count. Crossings is
        /// 1, so the point is inside.
        /// </summary>
        private static bool IsPointInPath(Vector2 point, Vector2[] path)
        {
            // Fewer than three vertices enclose no area.
            if (path.Length < 3)
            {
                return false;
            }

            int crossings = 0;
            for (int i = 0; i < path.Length; i++)
            {
                Vector2 start = path[i];
                // The modulo closes the loop by pairing the last vertex with the first.
                Vector2 end = path[(i + 1) % path.Length];
                // The half-open test takes only edges that straddle the point's y. Horizontal
                // edges are therefore skipped, the division below never divides by zero, and a
                // vertex shared by two edges is counted once.
                if (start.y > point.y != end.y > point.y)
                {
                    // The x at which the edge meets the horizontal line through the point, found
                    // by linear interpolation along the edge.
                    float crossingX = (end.x - start.x) * (point.y - start.y) / (end.y - start.y) + start.x;
                    if (point.x < crossingX)
                    {
                        crossings++;
                    }
                }
            }

            return crossings % 2 != 0;
        }

        /// <summary>
        /// Called by the canvas raycast. Returning false lets the hit pass to whatever lies below,
        /// so the parts of the rectangle outside the polygon neither block nor receive pointer
        /// events. It uses the camera passed in by the raycaster.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screenPosition, Camera eventCamera)
        {
            if (polygonCollider == null)
            {
                return true;
            }

            RectTransform rectTransform = base.transform as RectTransform;
            if (rectTransform == null)
            {
                return true;
            }

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPosition, eventCamera, out var localPoint))
            {
                Vector2 point = polygonCollider.transform.InverseTransformPoint(rectTransform.TransformPoint(localPoint));
                return IsPointInPolygon(point);
            }

            return false;
        }

        /// <summary>
        /// Public so other code can repaint after changing state. Colors are assigned directly and
        /// instantly, without the ColorBlock's colorMultiplier or fadeDuration.
        /// </summary>
        public void UpdateVisualState()
        {
            Color currentStateColor = GetCurrentStateColor();
            ApplyColor(targetGraphic, currentStateColor);
            if (additionalTargetGraphics == null)
            {
                return;
            }

            for (int i = 0; i < additionalTargetGraphics.Count; i++)
            {
                Graphic graphic = additionalTargetGraphics[i];
                if (!(graphic == targetGraphic))
                {
                    ApplyColor(graphic, currentStateColor);
                }
            }
        }

        /// <summary>
        /// Priority is disabled over pressed, pressed over hovered, and hovered over normal; a
        /// button held inside while not interactable shows disabledColor.
        /// </summary>
        private Color GetCurrentStateColor()
        {
            if (!interactable)
            {
                return colorBlock.disabledColor;
            }

            if (_isPointerDown)
            {
                return colorBlock.pressedColor;
            }

            if (_isPointerInside)
            {
                return colorBlock.highlightedColor;
            }

            return colorBlock.normalColor;
        }

        private static void ApplyColor(Graphic graphic, Color targetColor)
        {
            if (graphic == null)
            {
                return;
            }

            graphic.color = targetColor;
        }

        /// <summary>
        /// In the editor, fills in missing references from the same object, as Awake does.
        /// </summary>
        private void OnValidate()
        {
            if (targetGraphic == null)
            {
                targetGraphic = GetComponent<Image>();
            }

            if (polygonCollider == null)
            {
                polygonCollider = GetComponent<PolygonCollider2D>();
            }
        }
    }
}
