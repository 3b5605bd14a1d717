/*
 * Shows the special procedure running on one ship's bridge as a title and a ring gauge on the
 * viewscreen. Control-center signals arrive for every ship and are dropped unless their id matches
 * the assigned ship. The last progress value is kept in _progress so each new value can be judged
 * as a reset after completion, a stop or an advance, and the gauge is moved a different way for
 * each. Show and Hide only toggle the show/hide effect.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Template.Scripts.UI;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.Viewscreen
{
    public class SpecialProcedureViewscreenOverlay : MonoBehaviour
    {
        // The target ship indicating which bridge crew object this should listen for.
        [SerializeField]
        private AssignedShip assignedShip;
        [SerializeField]
        private ShowAndHideEffect showAndHideEffect;
        [SerializeField]
        private TextMeshProUGUI title;
        [SerializeField]
        private RingGauge progressIndicator;

        /// <summary>
        /// Last reported progress on a 0–1 scale; the gauge takes it times 100.
        /// </summary>
        private float _progress;
        private bool _active;

        /// <summary>
        /// Listeners are added once here and removed only in OnDestroy, so signals are still
        /// handled while the component is disabled.
        /// </summary>
        private void Awake()
        {
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().AddListener(OnSpecialProcedureChanged);
            Signals.Get<ControlCenterProgressChangedSignal>().AddListener(OnProgressChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().RemoveListener(OnSpecialProcedureChanged);
            Signals.Get<ControlCenterProgressChangedSignal>().RemoveListener(OnProgressChanged);
        }

        public void Show()
        {
            // The _active guard keeps repeated Show or Hide calls from starting the effect again.
            if (_active)
            {
                return;
            }

            _active = true;
            showAndHideEffect.Show(false);
        }

        public void Hide()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            showAndHideEffect.Hide(false);
        }

        private void OnSpecialProcedureChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            // A non-empty name starts a new procedure with the gauge set straight to zero; an
            // empty name only clears the title.
            title.SetText(value.ToUpperInvariant());
            if (!string.IsNullOrEmpty(value))
            {
                _progress = 0;
                progressIndicator.SetPercentNow(0);
            }
        }

        private void OnProgressChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }

            var previousProgress = _progress;
            _progress = value;
            // Example: 1 then 0 waits two seconds, and UpdateRingGauge then reads whatever
            // _progress holds at that time; 0.6 then 0 sets the gauge at once; 0.3 then 0.5 goes
            // through UpdateRingGauge.
            if (Mathf.Approximately(_progress, 0) && Mathf.Approximately(previousProgress, 1))
            {
                // When progress jumps from 100% to 0%, give it a moment to finish the 100%
                // animation before jumping to 0%.
                Invoke(nameof(UpdateRingGauge), 2f);
            }
            else if (_progress < previousProgress)
            {
                // We are stopping the special procedure, which is represented by a jump from X% to 0%.
                progressIndicator.SetPercentNow(_progress * 100f);
            }
            else
            {
                // Rising or unchanged values use SetPercent, unlike the SetPercentNow calls used
                // for resets.
                UpdateRingGauge();
            }
        }

        private void UpdateRingGauge()
        {
            progressIndicator.SetPercent(_progress * 100);
        }
    }
}
