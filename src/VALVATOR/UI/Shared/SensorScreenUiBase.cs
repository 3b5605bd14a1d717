using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Shared;
using EditorAttributes;
using UnityEngine;
using ZLinq;

namespace VALVATOR.UI.Shared
{
    /// <summary>
    /// Owns one blip per spawned object reported by sensorsBase, plus reticles for selected
    /// objects; both are pooled.
    /// </summary>
    public class SensorScreenUiBase : MonoBehaviour
    {
        [Header("Base Class References")] [SerializeField]
        protected SensorsBase sensorsBase;
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected RectTransform contentContainer;
        [SerializeField] protected RectTransform sensorArea;
        [SerializeField] protected RectTransform blipContainer;
        [SerializeField] protected RectTransform reticleContainer;
        // Optional horizon strip.
        [SerializeField] protected RectTransform sideViewHorizon;

        [Header("View")]
        [SerializeField]
        [ReadOnly]
        protected bool showBlips = true;
        [SerializeField]
        [Range(0f, 90f)]
        [Tooltip("0 = top-down (use world Z), 90 = side view (use world Y). Interpolates between them.")]
        protected float viewAngleDegrees = 0f;

        public bool ShowBlips => showBlips;
        public float ViewAngleDegrees => viewAngleDegrees;

        // True when in top-down mode.
        public bool TopDownView { get; protected set; } = true;
        
        [Header("Zoom")]
        [SerializeField] private bool allowZoom = true;

        [SerializeField] [Range(MinZoom, MaxZoom)]
        protected float zoom = 1f;

        [SerializeField] protected float zoomSpeed = 0.1f;
        /// <summary>
        /// Rects over the sensor area that take scroll input themselves; zoom is skipped while the
        /// cursor is over an active one.
        /// </summary>
        [SerializeField] protected RectTransform[] objectsThatConsumeZoom;

        private const float MinZoom = 0.13f;
        private const float MaxZoom = 4;

        /// <summary>
        /// Last applied zoom, used to skip relayout when the scroll left zoom unchanged.
        /// </summary>
        protected float LastZoom = 1f;
        /// <summary>
        /// Inverse of zoom, applied to blips and reticles so they keep a constant on-screen size.
        /// </summary>
        protected Vector3 CounterZoom = Vector3.one;

        [Space(10)]
        [SerializeField]
        protected SerializedDictionary<SpawnedObject, SensorBlipUiBase> activeBlips = new SerializedDictionary<SpawnedObject, SensorBlipUiBase>();

        [Space(10)]
        [SerializeField]
        protected GameObject blipPrefab;

        [SerializeField]
        protected List<SensorBlipUiBase> blipPool;


        [Space(10)]
        [SerializeField]
        protected GameObject reticlePrefab;

        [SerializeField]
        protected List<RectTransform> reticlePool;

        // Object id -> active reticle rect transform in this screen
        // Used to position/size reticles independently of blip lifecycle
        protected readonly Dictionary<SpawnedObject, RectTransform> ActiveReticles = new();

        /// <summary>
        /// Character sizes outside 1–300 are clamped; the range maps linearly onto blip sizes of
        /// 25–100.
        /// </summary>
        public const int MinCharacterSize = 1;
        public const int MaxCharacterSize = 300;
        public const int MinBlipSizeDelta = 25;
        public const int MaxBlipSizeDelta = 100;

        private const int MinReticleSizeDelta = 60;
        private const int MaxReticleSizeDelta = 160;

        protected virtual void OnEnable()
        {
            sensorsBase.OnCharacterSpawnedEvent += OnCharacterSpawned;
            sensorsBase.OnCharacterDespawnedEvent += OnCharacterDespawned;
            sensorsBase.OnCharacterSelectedEvent += OnCharacterSelected;
            // Use the normalized 0-to-1 miniature number because we want the sensors to be small at the maximum zoom. 
            CounterZoom = Vector3.one * (1f / zoom);
            Signals.Get<SensorBlipVisibilityChangedSignal>().AddListener(BlipVisibilityChanged);
        }

        protected virtual void OnDisable()
        {
            sensorsBase.OnCharacterSpawnedEvent -= OnCharacterSpawned;
            sensorsBase.OnCharacterDespawnedEvent -= OnCharacterDespawned;
            sensorsBase.OnCharacterSelectedEvent -= OnCharacterSelected;
            Signals.Get<SensorBlipVisibilityChangedSignal>().RemoveListener(BlipVisibilityChanged);
        }

        private void Awake()
        {
            // Since these are pooled, they need to be disabled when the scene loads.
            foreach (var reticle in reticlePool)
            {
                reticle.gameObject.SetActive(false);
            }
        }

        protected virtual void Update() => Zoom();

        protected virtual void LateUpdate() => UpdateReticlePositions();

        /// <summary>
        /// Zooms the content around the cursor by moving the pivot under it before scaling.
        /// </summary>
        protected virtual void Zoom()
        {
            if (!allowZoom) return;

            // Use the UI's render camera unless the canvas is in screen space overlay mode, where it must be null.
            var cam = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas?.worldCamera;

            // Consume zoom if mouse is inside sensors screen "work" area
            if (!RectTransformUtility.RectangleContainsScreenPoint(sensorArea, Input.mousePosition, cam)) return;

            // We don't want to consume zoom when the user is trying to zoom inside the index/sorting UI
            if (objectsThatConsumeZoom.AsValueEnumerable().Any(zoomConsumer =>
                    zoomConsumer.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(zoomConsumer, Input.mousePosition, cam)))
            {
                return;
            }

            // Calculate the new zoom-value that should apply this update before we forget it ever existed
            zoom = Mathf.Clamp(zoom + Input.mouseScrollDelta.y * zoomSpeed, MinZoom, MaxZoom);

            // Don't do anything if "the number of scrolled units" makes its way to zero 
            if (Mathf.Approximately(zoom, LastZoom)) return;

            // Get mouse position relative to the sensorarea which is the area within the canvas in which we wish to consider for zooming
            RectTransformUtility.ScreenPointToLocalPointInRectangle(contentContainer, Input.mousePosition, cam, out var mousePosContent);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(sensorArea, Input.mousePosition, cam, out var mousePosInSensorArea);

            // Normalized pivot meaning a range from 0 to 1. 
            // Where bottom left is 0,0 top right is 1,1, top left 0,1 etc
            var normalizedPosition = Rect.PointToNormalized(sensorArea.rect, mousePosInSensorArea);

            var width =  sensorArea.rect.width;
            var height =  sensorArea.rect.height;

            // Use normalized position to preserve zoom and its pivot position
            var normalizedPivot = Rect.PointToNormalized(contentContainer.rect, mousePosContent);
            // Offset of the cursor from the sensor area's center: width 800 at normalized x 0.75
            // gives 200.
            var pivotBasedPosition = new Vector2(normalizedPosition.x * width - width / 2, normalizedPosition.y * height - height / 2);
            // Pivot and anchored position both follow the cursor, so the point under it stays put
            // while scale changes.
            contentContainer.pivot = normalizedPivot;
            contentContainer.anchoredPosition = pivotBasedPosition;

            // Scale
            contentContainer.localScale = Vector3.one * zoom;
            // Make sure that the sensor objects don't scale when increasing the zoom, so that they don't overlap each other
            CounterZoom = Vector3.one * (1f / zoom);

            // Only active blips are rescaled; pooled ones get the current counter-zoom when Init
            // is called.
            foreach (var blip in activeBlips.Values)
            {
                blip.RectTransform.localScale = CounterZoom;
            }

            foreach (var reticle in ActiveReticles.Values)
            {
                reticle.localScale = CounterZoom;
            }

            // Keep the horizon strip pinned to screen and sized at the new zoom.
            if (sideViewHorizon != null) sideViewHorizon.localScale = CounterZoom;

            LastZoom = zoom;
        }

        /// <summary>
        /// Reticles track their blip's position and size every frame; a reticle whose blip is gone
        /// stays where it was.
        /// </summary>
        private void UpdateReticlePositions()
        {
            foreach (var pair in ActiveReticles)
            {
                var obj = pair.Key;
                var reticle = pair.Value;

                if (!activeBlips.ContainsKey(obj)) continue;
                var blip = activeBlips[obj];
                if (blip == null) continue;

                // Servo position to the blip's current anchored position
                reticle.anchoredPosition = blip.RectTransform.anchoredPosition;

                // Resize reticle based on the blip's size
                var reticleSizeDelta = Mathf.Lerp(MinReticleSizeDelta, MaxReticleSizeDelta,
                    Mathf.InverseLerp(MinBlipSizeDelta, MaxBlipSizeDelta, blip.Size));

                reticle.sizeDelta = new Vector2(reticleSizeDelta, reticleSizeDelta);
            }
        }

        /// <summary>
        /// Duplicate spawns are ignored; the pool is used from the front and new instances are
        /// parented to blipContainer.
        /// </summary>
        protected virtual void OnCharacterSpawned(SpawnedObject spawnedObject)
        {
            if (activeBlips.ContainsKey(spawnedObject))
            {
                return;
            }

            var blip = blipPool.Count > 0
                ? blipPool[0]
                : Instantiate(blipPrefab, blipContainer).GetComponent<SensorBlipUiBase>();

            // Same value as CounterZoom, computed from the current zoom.
            var counterZoom = Vector3.one * (1f / zoom);

            blip.Init(spawnedObject, counterZoom, this);
            activeBlips.Add(spawnedObject, blip);
            // No-op for a freshly instantiated blip, which was never in the pool.
            blipPool.Remove(blip);
        }

        /// <summary>
        /// Deactivates the blip and returns it to the pool for the next spawn.
        /// </summary>
        protected virtual void OnCharacterDespawned(SpawnedObject spawnedObject)
        {
            if (!activeBlips.ContainsKey(spawnedObject)) return;

            var blip = activeBlips[spawnedObject];
            if (blip == null) return;

            blip.OnDespawned();
            activeBlips.Remove(spawnedObject);
            blipPool.Add(blip);
        }

        /// <summary>
        /// Rebuilds every reticle on each selection change instead of diffing the old and new
        /// selections.
        /// </summary>
        private void OnCharacterSelected(SpawnedObject spawnedObject)
        {
            // Clear all active reticles and return them to the pool
            foreach (var activeReticle in ActiveReticles.Values)
            {
                activeReticle.gameObject.SetActive(false);
                reticlePool.Add(activeReticle);
            }

            ActiveReticles.Clear();

            // With nothing selected, every reticle stays pooled.
            if (sensorsBase?.SelectedObjects == null) return;

            // Now create/pull reticles for all selected objects, independent of blip lifecycle
            foreach (var selected in sensorsBase.SelectedObjects)
            {
                // Only render if we currently have a blip for it (position/size source)
                if (!activeBlips.ContainsKey(selected)) continue;

                RectTransform outlineTransform;

                if (reticlePool.Count > 0)
                {
                    outlineTransform = reticlePool[0];
                    reticlePool.RemoveAt(0);
                }
                else
                {
                    var reticleInstance = Instantiate(reticlePrefab, reticleContainer);
                    outlineTransform = reticleInstance.GetComponent<RectTransform>();
                }

                outlineTransform.gameObject.SetActive(true);

                var counterZoom = Vector3.one * (1f / zoom);
                outlineTransform.localScale = counterZoom;

                ActiveReticles.Add(selected, outlineTransform);
            }
        }

        /// <summary>
        /// Projects a world position into the local anchored-position space used by sensor blips and reticles.
        /// Mid-interpolation between top-down view and side-view positions.
        /// </summary>
        public Vector2 ProjectWorldToAnchoredPosition(Vector3 worldPosition, float scale = 0.25f)
        {
            // Example: at 0 degrees the second axis is z, at 90 it is y, at 45 it is (z + y) ×
            // 0.707, then times scale 0.25.
            var azimuthRad = viewAngleDegrees * Mathf.Deg2Rad;

            // 1. Create the projected position by going between the using world's Z (0 degrees) and world's Y (90 degrees) depending on how much the view degrees is.
            // Complex story short, if the ground grid is at an angle, the blips follow suit. UP AND DOWN from your pov, as opposed to not following it
            // in top-down, where it aligns to LEFT AND RIGHT from your pov.
            var projectedPosition = worldPosition.z * Mathf.Cos(azimuthRad) + worldPosition.y * Mathf.Sin(azimuthRad);

            // 2. Return the position multiplied by the scale.
            return new Vector2(worldPosition.x, projectedPosition) * scale;
        }

        private void BlipVisibilityChanged(int targetObjectId, bool value)
        {
            // Visibility signals are broadcast for every ship; only this sensor's ship counts.
            if (sensorsBase.AssignedShip.Id != targetObjectId) return;

            showBlips = value;
        }
    }
}
