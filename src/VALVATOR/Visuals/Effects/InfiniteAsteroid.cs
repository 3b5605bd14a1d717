using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using PrimeTween;
using UnityEngine;

namespace VALVATOR.Visuals.Effects
{
    /// <summary>
    /// A pooled asteroid kept within a shell between minRange and maxRange around the viewscreen
    /// camera. When the camera leaves it behind, the asteroid is moved back into range.
    /// </summary>
    public class InfiniteAsteroid : MonoBehaviour
    {
        [SerializeField] private Transform modelContainer;
        [SerializeField] private float appearTweenDuration = 2f;

        private GameObject _model;
        private float _minRange;
        private float _maxRange;
        private Camera _viewscreenCamera;
        private Transform _viewscreenCameraTransform;

        private const int FramesPerCycle = 10;

        private CancellationTokenSource _wrapAroundCancellationTokenSource;
        private Vector3 _lastCameraPosition;

        /// <summary>
        ///     Called by the InfiniteAsteroidFieldController when the object is spawned (pooled)
        /// </summary>
        internal void OnSpawned(float minRange, float maxRange, float size, string modelId,
            Camera viewscreenCamera)
        {
            _minRange = minRange;
            _maxRange = maxRange;
            _viewscreenCamera = viewscreenCamera;
            _viewscreenCameraTransform = viewscreenCamera.transform;
            // The last camera position is seeded here so the first check does not measure a jump
            // from a position left over from a previous spawn.
            _lastCameraPosition = _viewscreenCameraTransform.position;

            // Any loop from an earlier spawn is cancelled first, so a reused instance never runs
            // two wrap-around loops at once.
            _wrapAroundCancellationTokenSource?.Cancel();
            _wrapAroundCancellationTokenSource?.Dispose();
            _wrapAroundCancellationTokenSource = new CancellationTokenSource();

            PlaceInRandomShellAroundCamera();

            transform.localScale = new Vector3(size, size, size);

            // The model is requested and instantiated only once and is kept across pooling. A
            // reused asteroid therefore keeps its first model even when a different modelId is
            // passed.
            if (_model == null)
                Signals.Get<RequestModelSignal>().Dispatch(modelId, OnModelReceived);
            gameObject.SetActive(true);
            Appear();
            CheckForWrapAround(_wrapAroundCancellationTokenSource.Token).Forget();
        }

        /// <summary>
        ///     Called by the InfiniteAsteroidFieldController on despawning (pooling)
        /// </summary>
        internal void OnDespawned()
        {
            // Cancelling here ends the wrap-around loop, which swallows the
            // OperationCanceledException.
            _wrapAroundCancellationTokenSource?.Cancel();
            _wrapAroundCancellationTokenSource?.Dispose();
            _wrapAroundCancellationTokenSource = null;
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            _wrapAroundCancellationTokenSource?.Cancel();
            _wrapAroundCancellationTokenSource?.Dispose();
            _wrapAroundCancellationTokenSource = null;
        }

        private void OnModelReceived(GameObject model)
        {
            _model = Instantiate(model, modelContainer);
            _model.transform.localScale = Vector3.one;
        }

        private void PlaceInRandomShellAroundCamera()
        {
            transform.position = GetRandomPositionInShell(_viewscreenCameraTransform.position);
        }

        private Vector3 GetRandomPositionInShell(Vector3 center)
        {
            var random = UnityEngine.Random.onUnitSphere;
            // Volume of a sphere is 4/3 * pi * r^3, so we need to scale by cube root of volume
            var minRangeCubed = Mathf.Pow(_minRange, 3);
            var maxRangeCubed = Mathf.Pow(_maxRange, 3);
            // The radius is the cube root of a uniform draw between the cubed ranges, so positions
            // are uniform by volume. For example, with ranges 200 and 2000 (cubes 8e6 and 8e9),
            // the midpoint draw 4.004e9 gives a radius of about 1588.
            var effectiveRange =
                Mathf.Pow(UnityEngine.Random.Range(minRangeCubed, maxRangeCubed), 1 / 3.0f);
            return center + random * effectiveRange;
        }

        /// <summary>
        ///     Returns true if the asteroid was wrapped around the camera, false if something went wrong and the asteroid must be
        ///     re-positioned using the spawn logic.
        ///     Wrapping around means mirroring this object's position naively relative to the camera. If we need to use smart
        ///     logic that positions this object in a shell around the camera, we will return false.
        ///     So, when this function returns true, we know that this asteroid is still in view of the camera.
        /// </summary>
        private bool TryWrapAround()
        {
            var cameraPosition = _viewscreenCameraTransform.position;
            var difference = transform.position - cameraPosition;
            // A zero-length offset cannot be normalized, so the caller falls back to a fresh
            // random placement.
            if (difference.sqrMagnitude <= Mathf.Epsilon) // We would divide by zero
                return false;
            // The asteroid is mirrored through the camera to the opposite side.
            var newPositionDirection = -difference.normalized;
            // Placing the asteroid at 95% of maxRange (1900 for 2000) keeps it inside the range
            // check, so it is not caught again on the next cycle.
            var maxRangeWithMargin = _maxRange * 0.95f;
            var newPositionDistance = Mathf.Clamp(difference.magnitude, _minRange, maxRangeWithMargin);
            transform.position = cameraPosition + newPositionDirection * newPositionDistance;
            return true;
        }

        private void RepositionUsingSpawnLogic()
        {
            PlaceInRandomShellAroundCamera();
            Appear();
        }

        private async UniTaskVoid CheckForWrapAround(CancellationToken cancellationToken)
        {
            try
            {
                var startDelay = UnityEngine.Random.Range(0, FramesPerCycle);
                await UniTask.Delay(startDelay, false, PlayerLoopTiming.Update, cancellationToken);
                // This is read once per loop. A new range takes effect because OnSpawned restarts
                // the loop.
                var maxRangeSqr = _maxRange * _maxRange;
                while (!cancellationToken.IsCancellationRequested)
                {
                    var currentCameraPosition = _viewscreenCameraTransform.position;
                    // Nothing happens while the asteroid is within maxRange. Squared lengths avoid
                    // a square root.
                    if ((currentCameraPosition - transform.position).sqrMagnitude > maxRangeSqr)
                    {
                        // SMART REPOSITIONING LOGIC
                        if ((currentCameraPosition - _lastCameraPosition).sqrMagnitude > maxRangeSqr ||
                            !TryWrapAround())
                            // Camera transformed so drastically, that there's nothing we can do
                            // Either camera transformed so much that wrapping around will create a straight line OR
                            // Camera transformed so much that wrapping around will be too close in one axis.
                            // Either way, we need to use the spawning logic to reposition the asteroid.
                            RepositionUsingSpawnLogic();
                        else
                            // TryWrapAround will reposition the asteroid in the correct position
                            Appear();
                    }

                    // The position is updated every cycle, so the jump test compares against the
                    // camera position from FramesPerCycle frames ago.
                    _lastCameraPosition = currentCameraPosition;

                    await UniTask.DelayFrame(FramesPerCycle, PlayerLoopTiming.Update, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }

        /// <summary>
        /// Asteroids that land in view scale up from zero over appearTweenDuration. Those that land
        /// out of view appear at full size at once. z &gt; 0 means the point is in front of the
        /// camera.
        /// </summary>
        private void Appear()
        {
            var viewportPoint = _viewscreenCamera.WorldToViewportPoint(transform.position);
            var isInViewport = viewportPoint.x is >= 0 and <= 1 &&
                               viewportPoint.y is >= 0 and <= 1 &&
                               viewportPoint.z > 0;
            if (isInViewport)
            {
                modelContainer.localScale = Vector3.zero;
                Tween.Scale(modelContainer, Vector3.one, appearTweenDuration);
            }
            else
            {
                modelContainer.localScale = Vector3.one;
            }
        }
    }
}
