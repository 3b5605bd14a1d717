/*
 * Shows at most one full-screen overlay for this crew station, driven by overlay-change signals. A
 * signal is acted on only when it names the assigned ship's Id and the station name that Init
 * stored. Awake subscribes to the signal, finds the URP renderer feature called GlitchEffect in
 * the renderer data and switches it off. Each accepted change turns every overlay and the glitch
 * feature off, then turns on only the one named by the overlay string.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.UI.CrewStations;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using ZLinq;

namespace VALVATOR.UI.CrewStations
{
    public class CrewStationOverlayController : MonoBehaviour
    {
        [SerializeField]
        private AssignedShip assignedShip;
        [SerializeField]
        private GameObject blackoutOverlay;
        [SerializeField]
        private GameObject attentionOverlay;
        [SerializeField]
        private GameObject staticOverlay;
        [SerializeField]
        [Header("Glitch Effect")]
        private GameObject glitchOverlay;
        [SerializeField]
        private UniversalRendererData rendererData;
        private string _stationName;
        /// <summary>
        /// Last overlay name applied. It starts null, so the first non-null overlay is always
        /// applied, even "None".
        /// </summary>
        private string _overlay;
        /// <summary>
        /// Refers to the feature inside the renderer data asset. Toggling it changes that asset,
        /// not a per-object setting.
        /// </summary>
        private ScriptableRendererFeature _glitchEffectFeature;

        private const string GlitchEffectName = "GlitchEffect";

        private void Awake()
        {
            Signals.Get<CrewStationOverlayChangedSignal>().AddListener(OnOverlayChanged);

            // Matches on the feature's name, ignoring case, so "glitcheffect" also matches.
            _glitchEffectFeature = rendererData.rendererFeatures.AsValueEnumerable()
                .FirstOrDefault(feature => feature.name.Equals(GlitchEffectName, System.StringComparison.OrdinalIgnoreCase));

            if (_glitchEffectFeature == null)
            {
                Debug.LogError($"[{nameof(CrewStationOverlayController)}] " +
                    $"Glitch effect feature '{GlitchEffectName}' not found in renderer data.");
                return;
            }

            // The glitch effect stays off until a "Glitch" overlay is applied.
            _glitchEffectFeature.SetActive(false);
        }

        private void OnDestroy()
        {
            Signals.Get<CrewStationOverlayChangedSignal>().RemoveListener(OnOverlayChanged);
        }

        internal void Init(Config.CrewStations.CrewStationDetails crewStationConfig)
        {
            _stationName = crewStationConfig.name;
        }

        private void OnOverlayChanged(int targetObjectId, string station, string overlay)
        {
            if (targetObjectId != assignedShip.Id || station != _stationName)
            {
                return;
            }

            // A repeated signal with the same overlay changes nothing, so the overlays are not
            // toggled again.
            if (_overlay == overlay)
            {
                return;
            }

            _overlay = overlay;

            // Clearing everything before the switch is what keeps at most one overlay active. The
            // "None" case relies on this to leave the screen clear.
            blackoutOverlay.SetActive(false);
            attentionOverlay.SetActive(false);
            staticOverlay.SetActive(false);
            glitchOverlay.SetActive(false);
            _glitchEffectFeature.SetActive(false);

            switch (overlay)
            {
                case "Blackout":
                    blackoutOverlay.SetActive(true);
                    return;
                case "Attention":
                    attentionOverlay.SetActive(true);
                    return;
                case "Static":
                    staticOverlay.SetActive(true);
                    return;
                case "Glitch":
                    glitchOverlay.SetActive(true);
                    _glitchEffectFeature.SetActive(true);
                    return;
                case "None":
                    return;
                // An unknown name leaves every overlay off, because they were cleared above.
                // _overlay still records that name.
                default:
                    Debug.LogWarning($"[{nameof(CrewStationOverlayController)}] Unknown overlay type: {overlay}");
                    break;
            }
        }
    }
}
