/*
 * Slides this object sideways along world X by a fixed step with an eased tween, called from
 * editor buttons or from code.
 */
using EditorAttributes;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.UI.CrewStations
{
    public class CrewStationBackgroundCameraController : MonoBehaviour
    {
        [SerializeField] private Ease easing;
        [SerializeField] private float moveAmount = 1;
        [SerializeField] private float moveDuration = 1f;

        [Button("Move Left")] public void MoveLeft()
        {
            // The target is taken from the current X at call time, so calling this during a
            // running move measures the step from the mid-flight position.
            Tween.PositionX(transform, transform.position.x - moveAmount, moveDuration, easing);
        }
        
        [Button("Move Right")] public void MoveRight()
        {
            Tween.PositionX(transform, transform.position.x + moveAmount, moveDuration, easing);
        }
    }
}
