/*
 * Base component for ship motion that ties itself to a HelmState. It subscribes to the reorient
 * and set-position events on enable and unsubscribes on disable, so derived classes override the
 * hooks and never manage the subscription themselves. It also forwards speed changes back to the
 * HelmState.
 */
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.Motion
{
    public class MotionControlBase : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before OnEnable runs, because the subscriptions dereference it.
        /// </summary>
        [SerializeField] protected HelmState helmState;

        protected bool Reorienting => helmState.Reorienting;
        protected float ReorientDuration => helmState.ReorientDuration;

        protected virtual void OnEnable()
        {
            helmState.OnReorient += OnReorient;
            helmState.OnSetShipPosition += OnSetShipPosition;
        }

        protected virtual void OnDisable()
        {
            helmState.OnReorient -= OnReorient;
            helmState.OnSetShipPosition -= OnSetShipPosition;
        }

        protected virtual void OnReorient()
        {
        }

        protected virtual void OnSetShipPosition(Vector3 position, float yaw, float pitch)
        {
        }

        /// <summary>
        /// Gives derived motion code one path for reporting speed, so HelmState receives it rather
        /// than each subclass calling it directly.
        /// </summary>
        protected void OnSpeedChanged(float speed)
        {
            helmState.OnSpeedChanged(speed);
        }
    }
}
