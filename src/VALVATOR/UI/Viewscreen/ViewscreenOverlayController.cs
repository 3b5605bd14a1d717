/*
 * Shows a timed overlay on a ship's viewscreen canvas. It listens for overlay-changed and
 * overlay-stopped signals and ignores any whose id is not assignedShip's. Each cue sets a
 * background (a video cue, a sprite requested by path, or a tinted colour) and then a foreground
 * (a typed text sequence, the special-procedure panel, or an empty panel), with sound cues.
 * StartOverlay increments _overlayVersion and replaces _overlayCts, so async steps and sprite
 * callbacks from an older cue are cancelled or see a stale version and back off. Sprites are
 * requested and released through signals, and releases wait imageReleaseDelaySeconds, tracked per
 * path in _pendingImageReleaseCts, so a path reused soon is not reloaded.
 */
using System.Collections.Generic;
using System.Threading;
using BitWave_Labs.AnimatedTextReveal;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using PrimeTween;
using Template.Scripts.UI;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.Viewscreen
{
    /// <summary>
    ///     Attach to a Canvas in the viewscreen scene to automatically receive and display viewscreen overlay cues
    /// </summary>
    public class ViewscreenOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Seconds per visible character in the pause after each text entry; a 20-character entry
        /// pauses (20 * 0.07 + 1) = 2.4 s with the defaults.
        /// </summary>
        [SerializeField]
        [Space(10)]
        private float secondsPerCharacter = 0.07f;

        /// <summary>
        /// Wait between an entry's sound cue and the entry's text appearing.
        /// </summary>
        [SerializeField]
        private float secondsBeforeTextAppear = 1;

        /// <summary>
        /// Fixed seconds added to every entry's pause, so even short entries stay readable.
        /// </summary>
        [SerializeField] private float additionalSeconds = 1;

        [SerializeField]
        private float transitionDuration = 0.3f;

        /// <summary>
        /// Grace period before a no-longer-active image is released, letting a following cue reuse
        /// it without a new request.
        /// </summary>
        [SerializeField]
        private float imageReleaseDelaySeconds = 2f;

        [SerializeField]
        private AssignedShip assignedShip;

        [SerializeField] private ShowAndHideEffect showAndHideEffect;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private AnimatedTextReveal typingEffect;
        [SerializeField] private Image backgroundImage;
        [SerializeField]
        private SpecialProcedureViewscreenOverlay specialProcedureOverlay;

        /// <summary>
        /// True from StartOverlay until Hide; IsOverlayCurrent also requires it, so sprite
        /// callbacks and hideWhenDone are ignored once hidden.
        /// </summary>
        private bool _active;

        /// <summary>
        /// Case-insensitive to match the OrdinalIgnoreCase comparisons against _activeImagePath;
        /// holds at most one pending release per path.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _pendingImageReleaseCts =
            new Dictionary<string, CancellationTokenSource>(System.StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _overlayCts;
        /// <summary>
        /// Captured by each cue's async work and sprite callback; a mismatch means a newer cue has
        /// taken over.
        /// </summary>
        private int _overlayVersion;
        /// <summary>
        /// Normalized path of the image this overlay currently shows or awaits; it must be released
        /// (scheduled or immediate) before being replaced or cleared.
        /// </summary>
        private string _activeImagePath;
        /// <summary>
        /// Kept so Hide can stop the sound started by the most recent cue, even after that cue has
        /// finished.
        /// </summary>
        private string _lastSoundEffectId;

        /// <summary>
        /// The panel starts inactive at the canvas origin until a cue shows it.
        /// </summary>
        private void Start()
        {
            Signals.Get<ViewscreenTextState.ViewscreenOverlayChangedSignal>().AddListener(Show);
            Signals.Get<ViewscreenOverlayStoppedSignal>().AddListener(Hide);
            showAndHideEffect.transform.localPosition = Vector3.zero;
            showAndHideEffect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Listeners are removed first so no cue arrives during teardown; the active image is
        /// released at once because no delay can run after destruction.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<ViewscreenTextState.ViewscreenOverlayChangedSignal>().RemoveListener(Show);
            Signals.Get<ViewscreenOverlayStoppedSignal>().RemoveListener(Hide);
            CancelOverlay();
            CancelAllImageReleases();
            ReleaseImageNow(_activeImagePath);
        }

        /// <summary>
        /// Several controllers can share the signal, so only cues for this ship's id are handled.
        /// </summary>
        private void Show(
            int objectId,
            ViewscreenTextState.SetViewscreenOverlayCue cue)
        {
            if (assignedShip.Id != objectId)
                return;

            StartOverlay(cue);
        }

        /// <summary>
        /// Video and the last sound are stopped before the _active check, so a stop request clears
        /// them even if the overlay already hid itself.
        /// </summary>
        private void Hide(int targetObjectId)
        {
            if (assignedShip.Id != targetObjectId)
                return;

            StopVideo();
            StopSoundEffect(_lastSoundEffectId);

            if (!_active)
                return;

            _active = false;
            CancelOverlay();
            // Release is scheduled rather than immediate so a cue arriving within
            // imageReleaseDelaySeconds can reuse the sprite.
            ScheduleReleaseActiveImage();

            showAndHideEffect.Hide();
            specialProcedureOverlay.Hide();
            text.text = string.Empty;
        }

        /// <summary>
        /// The old token is cancelled before the version changes, so the previous ShowAsync stops
        /// at its next await and its pending sprite callback sees a stale version.
        /// </summary>
        private void StartOverlay(
            ViewscreenTextState.SetViewscreenOverlayCue cue)
        {
            CancelOverlay();
            _active = true;
            _overlayVersion++;
            _overlayCts = new CancellationTokenSource();
            ShowAsync(cue, _overlayVersion, _overlayCts.Token).Forget();
        }

        /// <summary>
        /// The background is set synchronously; only the foreground awaits, and cancellation from a
        /// newer cue or Hide ends it quietly.
        /// </summary>
        private async UniTaskVoid ShowAsync(
            ViewscreenTextState.SetViewscreenOverlayCue cue,
            int overlayVersion,
            CancellationToken ct)
        {
            try
            {
                SetBackground(cue, overlayVersion);
                await ShowForegroundAsync(cue, overlayVersion, ct);
            }
            catch (System.OperationCanceledException)
            {
                // Superseded by a newer overlay cue or viewscreen state change.
            }
        }

        private async UniTask ShowForegroundAsync(
            ViewscreenTextState.SetViewscreenOverlayCue cue,
            int overlayVersion,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Types match case-insensitively after trimming; null becomes empty and takes the
            // default branch.
            var foregroundType = cue.foregroundType?.Trim().ToLowerInvariant() ?? string.Empty;
            switch (foregroundType)
            {
                case "text" when text != null:
                    specialProcedureOverlay.Hide();
                    await ShowTextAsync(cue, overlayVersion, ct);
                    break;
                // Shows the special-procedure panel with the sound cue; the text is cleared and no
                // text sequence runs.
                case "specialprocedure":
                    text.text = string.Empty;
                    showAndHideEffect.Show();
                    specialProcedureOverlay.Show();
                    PlaySoundEffect(cue.soundEffectId);
                    break;
                // Any other value, including the default "None", shows an empty panel and still
                // plays the cue's sound.
                default:
                    text.text = string.Empty;
                    showAndHideEffect.Show();
                    specialProcedureOverlay.Hide();
                    PlaySoundEffect(cue.soundEffectId);
                    break;
            }
        }

        private async UniTask ShowTextAsync(
            ViewscreenTextState.SetViewscreenOverlayCue cue,
            int overlayVersion,
            CancellationToken ct)
        {
            text.text = string.Empty;
            showAndHideEffect.Show();
            await CycleTextSequenceAsync(cue, overlayVersion, ct);
        }

        /// <summary>
        /// Types match case-insensitively. "video" or "image" without its id or path falls through
        /// to the colour fallback, so "Image" with an empty imagePath gives a backgroundColor tint.
        /// </summary>
        private void SetBackground(
            ViewscreenTextState.SetViewscreenOverlayCue cue,
            int overlayVersion)
        {
            var backgroundType = cue.backgroundType?.Trim().ToLowerInvariant() ?? string.Empty;
            switch (backgroundType)
            {
                case "video" when !string.IsNullOrEmpty(cue.videoId):
                    ClearBackgroundSpriteAndReleaseActiveImage();
                    backgroundImage.gameObject.SetActive(false);
                    // Video playback is delegated to a cue for this ship; the image object is
                    // hidden so it does not cover the video.
                    Cue.CreateAndExecute(
                        "Visuals.PlayVideo",
                        new MultipurposeStringIdCue { id = cue.videoId },
                        assignedShip.Id);
                    return;

                case "image" when !string.IsNullOrEmpty(cue.imagePath):
                    StopVideo();
                    SetBackgroundImage(cue.imagePath, cue.backgroundOpacity, overlayVersion);
                    return;

                case "none":
                    StopVideo();
                    ClearBackgroundSpriteAndReleaseActiveImage();
                    HideBackground();
                    return;
            }

            // Fallback for unknown types and missing ids: an unparsable backgroundColor becomes
            // black.
            ClearBackgroundSpriteAndReleaseActiveImage();
            var color = ColorUtility.TryParseHtmlString(cue.backgroundColor, out var parsed)
                ? parsed
                : Color.black;
            SetBackgroundColor(color, cue.backgroundOpacity);
            StopVideo();
        }

        /// <summary>
        /// Blank paths hide the background. Otherwise any pending release of this path is cancelled
        /// because it is about to be used again, and a different previous path is scheduled for
        /// release.
        /// </summary>
        private void SetBackgroundImage(string relativePath, float opacity, int overlayVersion)
        {
            var normalizedPath = NormalizeRelativePath(relativePath);
            if (string.IsNullOrEmpty(normalizedPath))
            {
                ScheduleReleaseActiveImage();
                HideBackground();
                return;
            }

            CancelImageRelease(normalizedPath);

            if (!string.Equals(_activeImagePath, normalizedPath, System.StringComparison.OrdinalIgnoreCase))
            {
                ScheduleReleaseForPath(_activeImagePath);
                _activeImagePath = normalizedPath;
            }

            // The callback may run after later cues; if the overlay was superseded or another path
            // became active, the sprite is released straight away so every request is balanced by
            // one release.
            Signals.Get<RequestViewscreenImageSignal>().Dispatch(normalizedPath, sprite =>
            {
                if (!IsOverlayCurrent(overlayVersion))
                {
                    Signals.Get<ReleaseViewscreenImageSignal>().Dispatch(normalizedPath);
                    return;
                }

                if (!string.Equals(_activeImagePath, normalizedPath, System.StringComparison.OrdinalIgnoreCase))
                {
                    Signals.Get<ReleaseViewscreenImageSignal>().Dispatch(normalizedPath);
                    return;
                }

                backgroundImage.sprite = sprite;
                SetBackgroundColor(Color.white, opacity);
            });
        }

        /// <summary>
        /// An inactive image has its alpha zeroed first so it fades in from transparent. Opacity is
        /// clamped, so 1.5 becomes 1 and -0.2 becomes 0. The tween starts after a 0.01 s delay and
        /// is skipped when the colour already matches.
        /// </summary>
        private void SetBackgroundColor(Color color, float opacity)
        {
            if (!backgroundImage.gameObject.activeInHierarchy)
            {
                var hidden = backgroundImage.color;
                hidden.a = 0;
                backgroundImage.color = hidden;
            }

            backgroundImage.gameObject.SetActive(true);
            var newColor = new Color(color.r, color.g, color.b, Mathf.Clamp01(opacity));
            if (backgroundImage.color != newColor)
            {
                Tween.Delay(0.01f).OnComplete(() =>
                    Tween.Color(
                        backgroundImage,
                        newColor,
                        transitionDuration));
            }
        }

        /// <summary>
        /// Fades the alpha to zero and then deactivates; an inactive image is set directly, since
        /// tweening something invisible has no purpose.
        /// </summary>
        private void HideBackground()
        {
            var cleared = backgroundImage.color;
            cleared.a = 0;
            if (backgroundImage.color != cleared)
            {
                if (backgroundImage.gameObject.activeInHierarchy)
                {
                    Tween.Color(backgroundImage, cleared, transitionDuration)
                        .OnComplete(() => backgroundImage.gameObject.SetActive(false));
                }
                else
                {
                    backgroundImage.color = cleared;
                    backgroundImage.gameObject.SetActive(false);
                }
            }
            else
            {
                backgroundImage.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Colour and alignment are applied even when there is no text. Null or empty entries are
        /// skipped, and each shown entry is followed by a pause scaled to its length.
        /// </summary>
        private async UniTask CycleTextSequenceAsync(
            ViewscreenTextState.SetViewscreenOverlayCue cue,
            int overlayVersion,
            CancellationToken ct)
        {
            text.color = ColorUtility.TryParseHtmlString(cue.textColor, out var color)
                ? color
                : Color.white;
            SetTextAlignment(cue);

            if (cue.text == null || cue.text.Length == 0)
            {
                return;
            }

            foreach (var entry in cue.text)
            {
                if (string.IsNullOrEmpty(entry)) continue;

                await ShowTextEntryAsync(entry, cue.typing, cue.soundEffectId, ct);

                // Calculate time based on text length - removing angled brackets
                var pauseTime = (entry.RemoveAngledBracketedText().Length * secondsPerCharacter + additionalSeconds) *
                                1000;
                // The pause is truncated to whole milliseconds; 10 remaining characters give (10 *
                // 0.07 + 1) * 1000 = 1700 ms. Cancellation here ends the sequence.
                await UniTask.Delay((int)pauseTime, cancellationToken: ct);
            }

            // The version check stops a finished sequence from hiding a cue that replaced it.
            if (cue.hideWhenDone && IsOverlayCurrent(overlayVersion))
            {
                Hide(assignedShip.Id);
            }
        }

        /// <summary>
        /// The sound cue repeats for every entry. The typing reveal runs only when the cue asks for
        /// it and a typing effect is assigned; otherwise the text appears at once.
        /// </summary>
        private async UniTask ShowTextEntryAsync(string entry, bool typing, string soundEffectId, CancellationToken ct)
        {
            PlaySoundEffect(soundEffectId);
            await UniTask.Delay(System.TimeSpan.FromSeconds(secondsBeforeTextAppear), cancellationToken: ct);
            ct.ThrowIfCancellationRequested();

            text.text = entry;
            if (typing && typingEffect != null)
            {
                await typingEffect.FadeTextAsync(true, ct);
            }
        }

        /// <summary>
        /// The token is nulled after disposal so a second call is harmless, and any running typing
        /// fade is stopped too.
        /// </summary>
        private void CancelOverlay()
        {
            if (_overlayCts != null)
            {
                _overlayCts.Cancel();
                _overlayCts.Dispose();
                _overlayCts = null;
            }

            if (typingEffect != null)
            {
                typingEffect.StopFade();
            }
        }

        private bool IsOverlayCurrent(int overlayVersion)
        {
            return _active && overlayVersion == _overlayVersion;
        }

        /// <summary>
        /// The id is recorded even when empty, so after a silent cue Hide no longer stops an
        /// earlier sound.
        /// </summary>
        private void PlaySoundEffect(string soundEffectId)
        {
            _lastSoundEffectId = soundEffectId;
            if (!string.IsNullOrEmpty(soundEffectId))
            {
                Cue.CreateAndExecute(
                    "Audio.PlaySoundEffect",
                    new MultipurposeStringIdCue { id = soundEffectId },
                    assignedShip.Id);
            }
        }

        private void StopSoundEffect(string soundEffectId)
        {
            if (!string.IsNullOrEmpty(soundEffectId))
            {
                Cue.CreateAndExecute(
                    "Audio.StopSoundEffect",
                    new MultipurposeStringIdCue { id = soundEffectId },
                    assignedShip.Id);
            }
        }

        private void StopVideo()
        {
            Cue.CreateAndExecute(
                "Visuals.StopVideo",
                new EmptyCue(),
                assignedShip.Id);
        }

        /// <summary>
        /// Null or unrecognized values fall back to Center and Middle.
        /// </summary>
        private void SetTextAlignment(ViewscreenTextState.SetViewscreenOverlayCue cue)
        {
            text.horizontalAlignment = cue.horizontalAlignment?.Trim().ToLowerInvariant() switch
            {
                "left" => HorizontalAlignmentOptions.Left,
                "right" => HorizontalAlignmentOptions.Right,
                _ => HorizontalAlignmentOptions.Center
            };

            text.verticalAlignment = cue.verticalAlignment?.Trim().ToLowerInvariant() switch
            {
                "top" => VerticalAlignmentOptions.Top,
                "bottom" => VerticalAlignmentOptions.Bottom,
                _ => VerticalAlignmentOptions.Middle
            };
        }

        /// <summary>
        /// Clearing _activeImagePath lets the delayed release proceed, because that task skips a
        /// path that is still active.
        /// </summary>
        private void ScheduleReleaseActiveImage()
        {
            if (string.IsNullOrEmpty(_activeImagePath))
            {
                return;
            }

            ScheduleReleaseForPath(_activeImagePath);
            _activeImagePath = null;
        }

        /// <summary>
        /// A path with a release already pending keeps its original timer rather than restarting
        /// it.
        /// </summary>
        private void ScheduleReleaseForPath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return;
            }

            if (_pendingImageReleaseCts.ContainsKey(relativePath))
            {
                return;
            }

            var cts = new CancellationTokenSource();
            _pendingImageReleaseCts[relativePath] = cts;
            DelayReleaseImageAsync(relativePath, cts.Token).Forget();
        }

        private async UniTaskVoid DelayReleaseImageAsync(string relativePath, CancellationToken ct)
        {
            try
            {
                await UniTask.Delay(System.TimeSpan.FromSeconds(imageReleaseDelaySeconds), cancellationToken: ct);

                // The path became active again during the wait, so it is not released.
                if (string.Equals(_activeImagePath, relativePath, System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                ReleaseImageNow(relativePath);
                RemoveReleaseToken(relativePath);
            }
            catch (System.OperationCanceledException)
            {
                // The entry may already be gone if CancelImageRelease removed it;
                // RemoveReleaseToken then does nothing.
                RemoveReleaseToken(relativePath);
            }
        }

        /// <summary>
        /// Blank paths are ignored so callers can pass an unset _activeImagePath.
        /// </summary>
        private static void ReleaseImageNow(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return;
            }

            Signals.Get<ReleaseViewscreenImageSignal>().Dispatch(relativePath);
        }

        /// <summary>
        /// Cancelling makes the delayed task take its cancellation path instead of releasing.
        /// </summary>
        private void CancelImageRelease(string relativePath)
        {
            if (!_pendingImageReleaseCts.TryGetValue(relativePath, out var cts))
            {
                return;
            }

            cts.Cancel();
            cts.Dispose();
            _pendingImageReleaseCts.Remove(relativePath);
        }

        private void CancelAllImageReleases()
        {
            foreach (var kvp in _pendingImageReleaseCts)
            {
                kvp.Value.Cancel();
                kvp.Value.Dispose();
            }

            _pendingImageReleaseCts.Clear();
        }

        /// <summary>
        /// Disposes without cancelling, since the delay it guarded has already ended.
        /// </summary>
        private void RemoveReleaseToken(string relativePath)
        {
            if (!_pendingImageReleaseCts.TryGetValue(relativePath, out var cts))
            {
                return;
            }

            cts.Dispose();
            _pendingImageReleaseCts.Remove(relativePath);
        }

        private static string NormalizeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            var normalized = relativePath.Trim().Replace("\\", "/");
            if (normalized.StartsWith("/"))
            {
                normalized = normalized.Substring(1);
            }

            return normalized;
        }

        /// <summary>
        /// The release is scheduled, not immediate, and the sprite reference is dropped from the
        /// image at once.
        /// </summary>
        public void ClearBackgroundSpriteAndReleaseActiveImage()
        {
            ScheduleReleaseActiveImage();
            backgroundImage.sprite = null;
        }
    }
}
