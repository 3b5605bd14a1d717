/*
 * Draws a beam on each client from BeamWeaponState. Every frame the line renderers follow the
 * synced front and back points, and they are shown only while the state is alive. State events set
 * their colours and widths, with renderer 0 as the inner line and renderer 1 as the outer one.
 */
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class BeamWeaponVisualController : MonoBehaviour
    {
        [SerializeField] private BeamWeaponState beamWeaponState;
        [SerializeField] private LineRenderer[] lineRenderers;

        private const int MinCharacterSize = 1;
        private const int MaxCharacterSize = 150;
        private const int MinBeamSize = 2;
        private const int MaxBeamSize = 8;

        private const float InnerBaselineScale = 0.8f;
        private const float OuterBaselineScale = 1f;

        /// <summary>
        /// Subscriptions follow the enabled state, so a disabled controller ignores colour and size
        /// changes.
        /// </summary>
        private void OnEnable()
        {
            beamWeaponState.OnColorsChanged += OnColorsChanged;
            beamWeaponState.OnCharacterSizeChanged += OnCharacterSizeChanged;
        }

        private void OnDisable()
        {
            beamWeaponState.OnColorsChanged -= OnColorsChanged;
            beamWeaponState.OnCharacterSizeChanged -= OnCharacterSizeChanged;
        }

        private void Update()
        {
            // Visibility is reapplied every frame, so any renderer switched off elsewhere is
            // turned back on while the state is alive and this component runs.
            foreach (var lineRenderer in lineRenderers)
            {
                lineRenderer.enabled = beamWeaponState.IsAlive;
            }

            if (!beamWeaponState.IsAlive)
            {
                return;
            }

            foreach (var lineRenderer in lineRenderers)
            {
                lineRenderer.SetPosition(0, beamWeaponState.FrontPoint);
                lineRenderer.SetPosition(1, beamWeaponState.BackPoint);
            }
        }

        private void OnColorsChanged(Color innerColor, Color outerColor)
        {
            if (lineRenderers.Length == 0)
            {
                return;
            }

            // Renderers beyond the second keep their existing colours.
            if (lineRenderers.Length > 0)
            {
                lineRenderers[0].material.color = innerColor;
            }

            if (lineRenderers.Length > 1)
            {
                lineRenderers[1].material.color = outerColor;
            }
        }

        private void OnCharacterSizeChanged(float characterSize)
        {
            // Size is clamped to 1..150 and mapped linearly to a width of 2..8. Size 75.5 gives 5,
            // so the inner width is 4 and the outer 5. Size 300 clamps to 150, giving inner 6.4
            // and outer 8.
            var clamped = Mathf.Clamp(characterSize, MinCharacterSize, MaxCharacterSize);
            var baseWidth = Mathf.Lerp(MinBeamSize, MaxBeamSize, Mathf.InverseLerp(MinCharacterSize, MaxCharacterSize, clamped));

            if (lineRenderers.Length > 0)
            {
                lineRenderers[0].widthMultiplier = baseWidth * InnerBaselineScale;
            }

            if (lineRenderers.Length > 1)
            {
                lineRenderers[1].widthMultiplier = baseWidth * OuterBaselineScale;
            }
        }

        public void DisableWhenNotViewscreen()
        {
            foreach (var lineRenderer in lineRenderers)
            {
                lineRenderer.enabled = false;
            }
            // Disabling the component also stops Update from re-enabling the renderers, and
            // OnDisable unsubscribes from the state events.
            enabled = false;
        }
    }
}
