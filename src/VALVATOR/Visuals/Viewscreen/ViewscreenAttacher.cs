using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using UnityEngine;

namespace VALVATOR.Visuals.Viewscreen
{
    /// <summary>
    /// Marks the object the viewscreen view is attached to; it exists only where the viewscreen runs.
    /// Announces itself with <see cref="ViewscreenAttacherArrivedSignal"/> when it starts.
    /// </summary>
    public class ViewscreenAttacher : MonoBehaviour
    {
        private void Start()
        {
            // Dispatched in Start, not Awake, so listeners that registered in their Awake are
            // already in place.
            Signals.Get<ViewscreenAttacherArrivedSignal>().Dispatch(gameObject);
        }
    }
}
