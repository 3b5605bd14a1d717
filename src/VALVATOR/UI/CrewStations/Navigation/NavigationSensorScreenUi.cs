/*
 * Runs the navigation sensor display. It turns the assigned ship's sensors into a scale and a
 * reference point for blips, handles pinch and scroll zoom, keeps the content centred on the
 * assigned ship and animates switching between top-down and side views. Update reads input and
 * applies zoom. LateUpdate, after base.LateUpdate, eases the content back to centre and places the
 * horizon line. A view change tweens the background and the projection angle together, and
 * TopDownView changes only when the tween finishes.
 */
using VALVATOR.UI.Shared;
using VALVATOR.Ship.Shared;
using PrimeTween;
using Template.UI;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class NavigationSensorScreenUi : SensorScreenUiBase
    {
        [Header("Child Class References")] [SerializeField]
        private CrewSensorsSensorsBase sensors;

        [Header("Top / Side View")]
        [SerializeField] private Transform background;   // the star styled background (X‑rotates with our view transitions)
        [SerializeField] private RectTransform horizonLine; // line to represent the artificial horizon in side view
        [SerializeField] private HexButton sideViewButton;
        [SerializeField] private HexButton topViewButton;
        [SerializeField] private float viewTransitionDuration = 0.3f;

        private float _previousPinchDistance;
        private bool  _isPinching;
        private bool  _viewTransitionInProgress;
        /// <summary>
        /// Yields -1 when sensors is unset; blips and identification checks compare target ids
        /// against this value.
        /// </summary>
        public int  AssignedShipId => sensors?.AssignedShip.Id ?? -1;

        protected override void OnEnable()
        {
            base.OnEnable();
            sideViewButton.onClick.AddListener(OnSideViewButton);
            topViewButton.onClick.AddListener(OnTopViewButton);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            sideViewButton.onClick.RemoveListener(OnSideViewButton);
            topViewButton.onClick.RemoveListener(OnTopViewButton);
        }

        /// <summary>
        /// Starts in top-down view. The button shown is always the one that switches to the other
        /// view, and the horizon line appears only in side view.
        /// </summary>
        private void Start()
        {
            TopDownView     = true;
            viewAngleDegrees = 0f;
            topViewButton.gameObject.SetActive(false);
            sideViewButton.gameObject.SetActive(true);
            background.gameObject.SetActive(true);
            horizonLine.gameObject.SetActive(false);
        }

        /// <summary>
        /// UI units per world unit, chosen so maximum sensor range reaches half the shorter side of
        /// the sensor area: 800×600 with range 3000 gives 600 × 0.5 / 3000 = 0.1. Without sensors
        /// or an area it falls back to 0.25.
        /// </summary>
        public float GetNavigationSensorScale()
        {
            if (sensors == null || this.sensorArea == null)
            {
                return 0.25f;
            }

            var width  = this.sensorArea.rect.width;
            var height = this.sensorArea.rect.height;
            return Mathf.Min(width, height) * 0.5f / sensors.MaxSensorRange;
        }

        public Vector3 GetReferencePosition()
        {
            return sensors?.AssignedShipSpawnedObject?.transform.position ?? Vector3.zero;
        }

        public bool IsWithinSensorRange(NPCs.Spawning.SpawnedObject other)
        {
            return sensors?.IsWithinSensorRange(other) ?? false;
        }

        protected override void Update()
        {
            HandlePinchZoom();
            ZoomCentered();
        }

        private void HandlePinchZoom()
        {
            // Any touch count other than two ends the pinch, so the next two-finger frame starts
            // from a fresh baseline instead of jumping from an old distance.
            if (Input.touchCount != 2)
            {
                _isPinching = false;
                return;
            }
            
            var touch0 = Input.GetTouch(0);
            var touch1 = Input.GetTouch(1);

            var distance = Vector2.Distance(touch0.position, touch1.position);

            // The first two-finger frame only records the distance; zoom starts changing on the
            // next frame.
            if (!_isPinching)
            {
                _isPinching = true;
                _previousPinchDistance = distance;
                return;
            }

            // Each unit of change in finger spacing adds 0.01 to zoom: spreading from 200 to 250
            // raises zoom by 0.5, clamped to the range 1–4.
            var delta = (distance - _previousPinchDistance) * 0.01f;
            zoom = Mathf.Clamp(zoom + delta, 1f, 4f);
            // At a clamp limit, zoom equals LastZoom, so ApplyZoom is not run again.
            if (!Mathf.Approximately(zoom, LastZoom))
            {
                ApplyZoom();
            }

            _previousPinchDistance = distance;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            CenterOnAssignedShip();
            UpdateHorizonLinePosition();
        }

        private void CenterOnAssignedShip()
        {
            if (sensors?.AssignedShipSpawnedObject == null) return;

            // smoothly interpolate contentContainer.anchoredPosition so the assigned ship stays at the center
            contentContainer.anchoredPosition = Vector2.Lerp(contentContainer.anchoredPosition, Vector2.zero, Time.deltaTime * 5f);
        }

        private void ZoomCentered()
        {
            // Overlay canvases need a null camera for the hit test; other render modes use the
            // canvas's world camera.
            var camera = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas?.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(
                    sensorArea,
                    Input.mousePosition,
                    camera))
            {
                return;
            }

            if (objectsThatConsumeZoom != null)
            {
                // Active rects in objectsThatConsumeZoom take the scroll wheel when the pointer is
                // over them, so a single scroll does not zoom both them and the sensor view.
                foreach (var consumer in objectsThatConsumeZoom)
                {
                    if (consumer != null && consumer.gameObject.activeInHierarchy &&
                        RectTransformUtility.RectangleContainsScreenPoint(consumer, Input.mousePosition, camera))
                    {
                        return; // let that object handle its own zoom
                    }
                }
            }

            // Scroll steps by zoomSpeed per wheel unit, within the same 1–4 range as pinch.
            zoom = Mathf.Clamp(zoom + Input.mouseScrollDelta.y * zoomSpeed, 1f, 4f);
            
            if (Mathf.Approximately(zoom, LastZoom))
            {
                return;
            }

            ApplyZoom();
            return;
        }

        private void UpdateHorizonLinePosition()
        {
            if (!horizonLine.gameObject.activeInHierarchy) return;

            var referencePosition = GetReferencePosition();
            // This is the world height-zero plane relative to the ship: a ship at y = 50 gives an
            // offset of -50. Only the projected y is used to place the line.
            var horizonWorld = new Vector3(0f, -referencePosition.y, 0f);
            var projected = ProjectWorldToAnchoredPosition(horizonWorld, GetNavigationSensorScale());
            horizonLine.anchoredPosition = new Vector2(0f, projected.y);
        }

        private void ApplyZoom()
        {
            // Resetting the pivot and position makes scaling happen around the container's centre,
            // where the assigned ship is kept.
            contentContainer.pivot           = new Vector2(0.5f, 0.5f);
            contentContainer.anchoredPosition = Vector2.zero;

            contentContainer.localScale = Vector3.one * zoom;
            // Blips and reticles get the inverse scale, so they keep their on-screen size while
            // the spacing between them grows. For example, zoom 2 gives them 0.5.
            CounterZoom                 = Vector3.one * (1f / zoom);

            foreach (var blip in activeBlips.Values)
            {
                if (blip != null)
                    blip.RectTransform.localScale = CounterZoom;
            }

            foreach (var reticle in ActiveReticles.Values)
            {
                if (reticle != null)
                    reticle.localScale = CounterZoom;
            }

            LastZoom = zoom;
        }

        // ── view toggling ─────────────────────────────────────────────

        private void OnSideViewButton() => SetView(false);
        private void OnTopViewButton()  => SetView(true);

        private void SetView(bool isTopDown)
        {
            // Clicks during a transition, or for the view already shown, are ignored; hiding both
            // buttons meanwhile blocks a second request.
            if (_viewTransitionInProgress) return;
            if (TopDownView == isTopDown) return;
            
            _viewTransitionInProgress = true;
            topViewButton.gameObject.SetActive(false);
            sideViewButton.gameObject.SetActive(false);
            
            background.gameObject.SetActive(true);
            horizonLine.gameObject.SetActive(false);

            // rotate background around X (0 = top‑down, 90 = side )
            var targetRotationX = isTopDown ? 0f : 90f;
            var targetRotation  = Quaternion.Euler(targetRotationX, 0f, 0f);
            // The background rotation and viewAngleDegrees share one duration, so the starfield
            // and the projected positions move together.
            Tween.Rotation(background, targetRotation, viewTransitionDuration);

            // animate internal rotation angle used for projection
            Tween.Custom(
                    viewAngleDegrees,
                    targetRotationX,
                    viewTransitionDuration,
                    newVal => viewAngleDegrees = newVal)
                .OnComplete(() =>
                {
                    // TopDownView changes only here, so blip rotation and other readers see the
                    // old view until the animation completes.
                    TopDownView             = isTopDown;
                    _viewTransitionInProgress = false;
                    topViewButton.gameObject.SetActive(!TopDownView);
                    sideViewButton.gameObject.SetActive(TopDownView);
                    background.gameObject.SetActive(TopDownView);
                    horizonLine.gameObject.SetActive(!TopDownView);
                });
        }
    }
}
