/*
 * Defense-station shield panel built on ShieldsUiBase. It wires a flip switch, an equalize button
 * and the global ship-impact signal, and undoes each subscription in OnDestroy. SetShields mirrors
 * the shield state onto the switch and shows the equalize button only while shields are on.
 * Impacts aimed at the assigned ship play one of a pool of particle systems in turn. Each gets a
 * random start size and is placed inside the container along the impact direction.
 */
using System.Collections.Generic;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.UI.Shared;
using EditorAttributes;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Defense
{
    public class ShieldsUi : ShieldsUiBase, IDefenseModuleSettingsConsumer
    {
        [SerializeField] private FlipSwitch shieldSwitch;
        [SerializeField] private HexButton equalizeButton;
        [Header("Hit Effects")]
        [SerializeField] private List<ParticleSystem> hitEffects;
        /// <summary>
        /// Lower ends of the start-size range: x becomes constantMin and y becomes constantMax.
        /// </summary>
        [SerializeField] private Vector2 hitEffectMinStartSizes;
        [SerializeField] private Vector2 hitEffectMaxStartSizes;
        [SerializeField] private RectTransform hitEffectContainer;
        /// <summary>
        /// Next pool entry to use; it wraps around the list.
        /// </summary>
        private int _hitEffectIndex;

        protected override void Awake()
        {
            base.Awake();
            shieldSwitch.OnSwitched += OnShieldSwitch;
            assignedShip.OnIdSet += OnIdAssigned;
            equalizeButton.onClick.AddListener(OnEqualizeButtonClicked);
            Signals.Get<ShipImpactSignal>().AddListener(OnImpact);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            shieldSwitch.OnSwitched -= OnShieldSwitch;
            assignedShip.OnIdSet -= OnIdAssigned;
            equalizeButton.onClick.RemoveListener(OnEqualizeButtonClicked);
            Signals.Get<ShipImpactSignal>().RemoveListener(OnImpact);
        }

        protected override void Start()
        {
            base.Start();
            shieldSwitch.SetState(false, false, true);
        }

        protected override void SetShields(bool newState, bool fastForward = false)
        {
            base.SetShields(newState, fastForward);

            shieldSwitch.SetState(newState, true, false);
            // Equalizing is offered only while shields are on.
            equalizeButton.gameObject.SetActive(newState);
        }

        private void OnIdAssigned(int assignedShipId)
        {
            FetchShipImage();
        }

        private void OnImpact(int targetObjectId, Vector3 impactDirection)
        {
            // The impact signal is shared by all ships, so hits on other ships are ignored.
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            PlayHitEffect(impactDirection);
        }

        private void PlayHitEffect(Vector3 impactDirection)
        {
            ParticleSystem ps = hitEffects[_hitEffectIndex];
            // Round-robin: with 3 effects, hits use indexes 0, 1, 2, 0… This lets a new hit start
            // while the previous effect still plays.
            _hitEffectIndex = (_hitEffectIndex + 1) % hitEffects.Count;
            // MainModule and MinMaxCurve are structs, so the edited curve has to be written back
            // through main.startSize.
            ParticleSystem.MainModule main = ps.main;
            ParticleSystem.MinMaxCurve startSize = main.startSize;
            float lerp = Random.Range(0.0f, 1.0f);
            // Example: min (10,20), max (30,40) and lerp 0.5 give (20,30), so each particle's
            // start size is between 20 and 30.
            Vector2 newSize = Vector2.Lerp(hitEffectMinStartSizes, hitEffectMaxStartSizes, lerp);
            startSize.constantMin = newSize.x;
            startSize.constantMax = newSize.y;
            main.startSize = startSize;

            // incoming vector is not necessarily normalized,
            // we need to scale it down into a 2D vector within the space of the ship image
            Vector3 direction = impactDirection.normalized;
            float x = direction.x;
            // World z maps to the panel's vertical axis; the vertical y component is dropped.
            float y = direction.z;

            float h = hitEffectContainer.rect.height;
            float w = hitEffectContainer.rect.width;
            // A unit direction reaches at most half the width and height from the anchor. Example:
            // width 200, height 100, direction (1,0,0) gives (100,0).
            Vector2 move = new Vector2(x * w * 0.5f, y * h * 0.5f);

            ps.GetComponent<RectTransform>().anchoredPosition = move;
            ps.Play();
        }

        [Button("Play Hit Effect")]
        private void DebugPlayHitEffect()
        {
            PlayHitEffect(Random.insideUnitSphere);
        }
    }
}
