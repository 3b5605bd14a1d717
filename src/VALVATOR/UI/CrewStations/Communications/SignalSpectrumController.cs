#nullable enable
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Communications {
    /// <summary>
    /// Controls a 1D scrollable signal spectrum UI element with configurable spikes and interactive scrubbing.
    ///
    /// ARCHITECTURE:
    /// - This component only manages the shader and spike array.
    /// - The window width used for drag/scroll mapping is read from the material.
    ///
    /// USAGE:
    /// 1. Add a UI Image component with the SignalSpectrum material.
    /// 2. Attach this component to the same GameObject.
    /// 3. Configure spikePositions in the Inspector (or via code).
    ///
    /// SHADER PROPERTIES:
    /// - _CenterPosition: Current center of the visible window (0-1).
    /// - _SpectrumWidth: Total spectrum width.
    /// - _WindowWidth: Width of the visible window.
    /// - _SpikePositions / _SpikeCount: Spike array set via code.
    /// </summary>
    /// <remarks>
    /// Implements drag handler for on-click/drag scrubbing and scroll-wheel handler for discrete scrubbing.
    /// </remarks>
    [RequireComponent(typeof(Image))]
    public class SignalSpectrumController : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
        [Header("References")]
        [Tooltip("The Image component using the SignalSpectrum material")]
        Image _image = null!;

        Material _material = null!;

        [Tooltip("Automatically update spike positions every frame")]
        [SerializeField]
        bool autoUpdate = true;

        [Header("Interactive Controls")]
        [Tooltip("Enable click-and-drag to scrub through spectrum")]
        [SerializeField]
        bool enableDragging = true;

        [Tooltip("Invert drag direction")]
        [SerializeField]
        bool invertDrag = false;

        [Tooltip("Drag sensitivity multiplier (higher = more sensitive)")]
        [SerializeField]
        float dragSensitivity = 1f;

        [Header("Scroll-wheel Controls")]
        [Tooltip("Enable mouse scroll-wheel to scrub through spectrum")]
        [SerializeField]
        bool enableScrollwheel = true;

        [Tooltip("Invert scrollwheel direction")]
        [SerializeField]
        bool invertScroll = false;

        [Tooltip("Scrollwheel sensitivity multiplier (higher = more sensitive)")]
        [SerializeField]
        float scrollSensitivity = 0.1f;

        [Header("Signal Spikes")]
        [Tooltip("Array of spike positions in spectrum space (0-1). These represent frequencies with unusually high signal strength.")]
        [SerializeField]
        List<float> spikePositions = new List<float>();

        bool _isDragging;
        float _currentCenterPosition;
        RectTransform _rectTransform = null!;

        [Tooltip("Maximum number of spikes that can be rendered (shader limitation)")]
        private const int MaxSpikes = 64;

        private static readonly int CenterPositionId = Shader.PropertyToID("_CenterPosition");
        private static readonly int SpectrumWidthId = Shader.PropertyToID("_SpectrumWidth");
        private static readonly int WindowWidthId = Shader.PropertyToID("_WindowWidth");
        private static readonly int SpikePositionsId = Shader.PropertyToID("_SpikePositions");
        private static readonly int SpikeCountId = Shader.PropertyToID("_SpikeCount");

        public event Action<float>? OnCenterPositionChanged;

        void Awake() {
            _image = GetComponent<Image>();
            _rectTransform = GetComponent<RectTransform>();

            if (_image.material != null) {
                // Copy the material so this instance's center and spike values stay off the shared
                // asset. This component owns the copy and destroys it in OnDestroy.
                _material = new Material(_image.material);
                _image.material = _material;

                // Seed the cached center from the material so the first drag continues from its
                // authored value.
                _currentCenterPosition = _material.GetFloat(CenterPositionId);
            }
        }

        void Update() {
            // Re-uploading every frame makes Inspector edits to spikePositions show without
            // calling UpdateSpikePositions.
            if (autoUpdate && _material != null) {
                UpdateSpikePositions();
            }
        }

        /// <summary>
        /// Sets all spike positions (replaces existing).
        /// </summary>
        /// <param name="positions">Collection of spike positions (0-1).</param>
        public void SetSpikePositions(IEnumerable<float> positions) {
            spikePositions.Clear();

            if (positions != null) {
                foreach (float pos in positions) {
                    // Positions past MaxSpikes are dropped without a warning, unlike AddSpike.
                    if (spikePositions.Count >= MaxSpikes) {
                        break;
                    }

                    spikePositions.Add(pos);
                }
            }

            UpdateSpikePositions();
        }

        /// <summary>
        /// Adds a single spike to the spectrum.
        /// </summary>
        /// <param name="position">Position in spectrum space (0-1).</param>
        public void AddSpike(float position) {
            if (spikePositions.Count >= MaxSpikes) {
                Debug.LogWarning($"Cannot add spike: maximum of {MaxSpikes} spikes reached.");
                return;
            }

            // AddSpike wraps on insert, so GetSpikePositions returns wrapped values for added
            // spikes but raw values for ones set in bulk.
            position = Mathf.Repeat(position, 1f);
            spikePositions.Add(position);
            UpdateSpikePositions();
        }

        /// <summary>
        /// Clears all spikes from the spectrum.
        /// </summary>
        public void ClearSpikes() {
            spikePositions.Clear();
            UpdateSpikePositions();
        }

        /// <summary>
        /// Updates the shader spike arrays with current spike positions.
        /// Also exposed as context menu item.
        /// </summary>
        [ContextMenu("Update Spike Positions")]
        void UpdateSpikePositions() {
            if (_material == null) {
                return;
            }

            // Always upload a full MaxSpikes-length array, because Unity fixes a material array's
            // length on its first set. Slots past count stay zero, and _SpikeCount tells the
            // shader how many are valid.
            float[] positions = new float[MaxSpikes];

            int count = Mathf.Min(spikePositions.Count, MaxSpikes);
            for (int i = 0; i < count; i++) {
                // Stored positions may be outside 0-1, since SetSpikePositions does not wrap them.
                // Wrapping here turns 1.25 into 0.25 and -0.1 into 0.9.
                positions[i] = Mathf.Repeat(spikePositions[i], 1f);
            }

            _material.SetFloatArray(SpikePositionsId, positions);
            _material.SetInt(SpikeCountId, count);
        }

        /// <summary>
        /// Directly sets a material property.
        /// </summary>
        /// <param name="parameterName">Shader parameter name.</param>
        /// <param name="value">Float value to set.</param>
        public void SetShaderFloat(string parameterName, float value) {
            if (_material != null) {
                // Changing _WindowWidth or _SpectrumWidth here also changes how far drag and
                // scroll move the center.
                _material.SetFloat(parameterName, value);
            }
        }

        /// <summary>
        /// Gets the current number of spikes.
        /// </summary>
        /// <returns>Spike count.</returns>
        public int GetSpikeCount() {
            return spikePositions.Count;
        }

        /// <summary>
        /// Gets all spike positions.
        /// </summary>
        /// <returns>Array of spike positions (0-1).</returns>
        public float[] GetSpikePositions() {
            return spikePositions.ToArray();
        }

        public void OnBeginDrag(PointerEventData eventData) {
            if (!enableDragging || _material == null) {
                return;
            }

            _isDragging = true;
            // Read the center again at drag start so values set through SetShaderFloat since the
            // last drag are picked up. OnDrag then accumulates on the cached value.
            _currentCenterPosition = _material.GetFloat(CenterPositionId);

            OnCenterPositionChanged?.Invoke(_currentCenterPosition);
        }

        public void OnDrag(PointerEventData eventData) {
            if (!enableDragging || !_isDragging || _material == null || _rectTransform == null) {
                return;
            }

            float spectrumWidth = _material.GetFloat(SpectrumWidthId);
            float windowWidth = _material.GetFloat(WindowWidthId);
            // This is the visible fraction of the spectrum. For example, window 0.2 over spectrum
            // 1 gives 0.2. _SpectrumWidth must be non-zero.
            float windowWorldSpace = windowWidth / spectrumWidth;

            float uiWidth = _rectTransform.rect.width;

            float deltaX = eventData.delta.x;

            if (invertDrag) {
                deltaX = -deltaX;
            }

            // Dragging across the full rect width moves the center by one window width times
            // sensitivity. For example, 100 px on a 400 px rect with fraction 0.2 gives 0.05.
            float worldDelta = (deltaX / uiWidth) * windowWorldSpace * dragSensitivity;

            _currentCenterPosition += worldDelta;
            // The spectrum is cyclic, so the center wraps into [0,1).
            _currentCenterPosition = Mathf.Repeat(_currentCenterPosition, 1f);

            // Listeners run before the material is written, so GetCenterPosition still returns the
            // previous value inside the handler.
            OnCenterPositionChanged?.Invoke(_currentCenterPosition);
            _material.SetFloat(CenterPositionId, _currentCenterPosition);
        }

        public void OnEndDrag(PointerEventData eventData) {
            if (!enableDragging) {
                return;
            }

            _isDragging = false;
        }

        public void OnScroll(PointerEventData eventData) {
            if (!enableScrollwheel || _material == null) {
                return;
            }

            float spectrumWidth = _material.GetFloat(SpectrumWidthId);
            float windowWidth = _material.GetFloat(WindowWidthId);
            float windowWorldSpace = windowWidth / spectrumWidth;

            float scrollDelta = eventData.scrollDelta.y;

            if (invertScroll) {
                scrollDelta = -scrollDelta;
            }

            // For example, one wheel notch with fraction 0.2 and sensitivity 0.1 moves the center
            // by 0.02.
            float worldDelta = scrollDelta * windowWorldSpace * scrollSensitivity;

            // Unlike OnDrag, scrolling always starts from the material's current value.
            _currentCenterPosition = _material.GetFloat(CenterPositionId);
            _currentCenterPosition += worldDelta;
            _currentCenterPosition = Mathf.Repeat(_currentCenterPosition, 1f);

            OnCenterPositionChanged?.Invoke(_currentCenterPosition);
            _material.SetFloat(CenterPositionId, _currentCenterPosition);
        }

        /// <summary>
        /// Gets the current center position.
        /// </summary>
        /// <returns>Center position (0-1).</returns>
        public float GetCenterPosition() {
            // Returns 0 when the Image had no material at Awake.
            return _material != null ? _material.GetFloat(CenterPositionId) : 0f;
        }

        /// <summary>
        /// Sets the center position programmatically.
        /// </summary>
        /// <param name="position">New center position (0-1).</param>
        public void SetCenterPosition(float position) {
            // This does not raise OnCenterPositionChanged.
            _currentCenterPosition = Mathf.Repeat(position, 1f);

            if (_material != null) {
                _material.SetFloat(CenterPositionId, _currentCenterPosition);
            }
        }

        void OnDestroy() {
            if (_material != null) {
                Destroy(_material);
            }
        }
    }
}
