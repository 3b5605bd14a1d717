/*
 * Shared per-frame steering loop. Each Update, when the subclass reports itself enabled, it reads
 * horizontal and vertical values from the subclass's input source and dispatches both with the
 * subclass's target Id. Vertical input can be inverted through SetVerticalAxisInverted.
 */
using VALVATOR.Networking;
using deVoid.Utils;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.Motion
{
    public abstract class SteeringInputBase : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the Inspector shows the last value; each Update overwrites it, so edits
        /// made there do not persist.
        /// </summary>
        [SerializeField, Range(-1f, 1f)] protected float helmHorizontal;
        [SerializeField, Range(-1f, 1f)] protected float helmVertical;

        [SerializeField, ReadOnly] private bool invertVerticalAxis;

        protected void SetVerticalAxisInverted(bool inverted)
        {
            invertVerticalAxis = inverted;
        }
        protected abstract ASignal<int, float> HorizontalSignal { get; }
        protected abstract ASignal<int, float> VerticalSignal { get; }
        protected abstract int TargetObjectId { get; }
        protected abstract bool IsEnabled { get; }
        protected abstract ISteeringInputSource InputSource { get; }

        protected virtual void Update()
        {
            if (!IsEnabled)
                return;

            // Both axes are sent every frame, including zeros, so releasing input actively zeroes
            // the helm.
            HorizontalSignal.Dispatch(TargetObjectId, GetHelmHorizontal());
            VerticalSignal.Dispatch(TargetObjectId, GetHelmVertical());
        }

        protected virtual float GetHelmHorizontal()
        {
            // A missing source yields 0 rather than throwing.
            helmHorizontal = InputSource?.GetHorizontal() ?? 0f;
            return helmHorizontal;
        }

        protected virtual float GetHelmVertical()
        {
            helmVertical = InputSource?.GetVertical() ?? 0f;
            // Inversion is applied after reading, so the stored helmVertical shows the value
            // actually dispatched.
            helmVertical = invertVerticalAxis ? -helmVertical : helmVertical;
            return helmVertical;
        }
    }
}
