/*
 * Moves one module canvas between pose Transforms. Transition tweens local position, local Euler
 * angles and CanvasGroup alpha together using the shared duration and easing, or snaps to the end
 * pose when not animating. The Canvas is enabled before an entering move and disabled once an
 * exiting fade finishes, so offscreen modules do not render.
 */
using EditorAttributes;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.UI.CrewStations
{
    public class StationModuleCanvasUi : MonoBehaviour
    {
        [SerializeField] private Sprite moduleIcon;
        [SerializeField] private Canvas canvas;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Ease easing;
        [SerializeField] private float duration = 1f;
        [SerializeField, ReadOnly] private int moduleIndex = -1;

        public int ModuleIndex => moduleIndex;

        /// <summary>
        /// Called once after instantiation: records the index, hides the canvas at the parent's
        /// local origin, and returns the serialized icon for the tab button.
        /// </summary>
        public Sprite InitAndGetModuleIcon(int index)
        {
            moduleIndex = index;
            canvasGroup.alpha = 0;
            canvas.enabled = false;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            return moduleIcon;
        }

        internal void Transition(
            Transform startPose,
            Transform endPose,
            bool entering,
            bool animate = true
        )
        {
            // Stopping tweens already running on these targets keeps overlapping selections from
            // fighting. It also stops an unfinished fade-out's DisableCanvas callback from hiding
            // a canvas that is now entering.
            Tween.StopAll(onTarget: canvasGroup);
            Tween.StopAll(onTarget: canvas.transform);
            if (entering) canvas.enabled = true;

            if (animate)
            {
                // Animate position
                Tween.LocalPosition(
                    canvas.transform,
                    startPose.localPosition,
                    endPose.localPosition,
                    duration,
                    easing
                );

                // Update angles to ensure shortest rotation path
                var startEuler = startPose.localEulerAngles;
                // Rewrites the target angles relative to the start. With start y 350 and end y 10,
                // Mathf.DeltaAngle gives 20, so the tween runs from 350 to 370 instead of turning
                // back through 340 degrees.
                var endEuler = GetShortestRotationPath(startEuler, endPose.localEulerAngles);

                Tween.LocalEulerAngles(
                    canvas.transform,
                    startEuler,
                    endEuler,
                    duration,
                    easing
                );

                if (entering)
                    Tween.Alpha(
                        canvasGroup,
                        1f,
                        duration,
                        easing
                    );
                else
                    Tween.Alpha(
                            canvasGroup,
                            0,
                            duration,
                            easing
                        )
                        .OnComplete(DisableCanvas);
            }
            else
            {
                // The instant path copies world position and rotation, while the animated path
                // tweens local values.
                canvas.transform.position = endPose.position;
                canvas.transform.rotation = endPose.rotation;
                canvasGroup.alpha = entering ? 1 : 0;
                if (!entering) DisableCanvas();
            }
        }

        private void DisableCanvas()
        {
            canvas.enabled = false;
        }

        private static Vector3 GetShortestRotationPath(Vector3 startAngles, Vector3 endAngles)
        {
            var shortestAngles = endAngles;
            shortestAngles.x = GetShortestAngle(startAngles.x, endAngles.x);
            shortestAngles.y = GetShortestAngle(startAngles.y, endAngles.y);
            shortestAngles.z = GetShortestAngle(startAngles.z, endAngles.z);
            return shortestAngles;
        }

        private static float GetShortestAngle(float startAngle, float endAngle)
        {
            var delta = Mathf.DeltaAngle(startAngle, endAngle);
            return startAngle + delta;
        }
    }
}
