/*
 * Shows fullscreen and chroma-keyed videos on a UI RawImage inside a container that is switched on
 * while a video is shown. Before handing off to the base playback, PlayVideo stores the video's
 * aspect mode and picks the image material, setting the chroma-key shader properties when the
 * video asks for keying. Once the player is prepared, its texture is bound to the image and the
 * aspect fitter is sized from the texture's dimensions. Starts and stops are reported through
 * RecordFullscreenVideoPlayingCommandSignal.
 */
using System;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace VALVATOR.Visuals.Video
{
    public class VideoSubcontrollerFullscreen : VideoSubcontrollerBase
    {
        [SerializeField] private GameObject fullscreenContainer;
        [SerializeField] private RawImage image;
        [SerializeField] private AspectRatioFitter aspectRatioFitter;
        
        [SerializeField] private Material chromaKeyMaterial;
        /// <summary>
        /// Shader property ids are looked up once and shared by all instances.
        /// </summary>
        private static readonly int ChromaKeyColor = Shader.PropertyToID("_ChromaKeyColor");
        private static readonly int ChromaKeyRange = Shader.PropertyToID("_HueRange");
        private static readonly int ChromaKeyFuzziness = Shader.PropertyToID("_Fuzziness");
        
        private AspectRatio _currentAspectRatio;
        
        protected override ASignal<int, string> RecordVideoPlayingSignal => Signals.Get<RecordFullscreenVideoPlayingCommandSignal>();

        protected override bool PlaysDisplayMode(VideoDisplayMode displayMode) => displayMode is VideoDisplayMode.Fullscreen or VideoDisplayMode.ChromaKey;
        
        /// <summary>
        /// Example: a 1920 by 1080 texture gives a ratio of about 1.78; Preserve fits it inside the
        /// parent with bars, Fill covers the parent and crops the edges, and Stretch ignores the
        /// texture and uses the screen's ratio, so the image takes the screen's shape.
        /// </summary>
        private void SetAspectRatio(float width, float height)
        {
            switch (_currentAspectRatio)
            {
                case AspectRatio.Preserve:
                    aspectRatioFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent; // Fits video inside
                    aspectRatioFitter.aspectRatio = width / height;
                    break;
                case AspectRatio.Fill:
                    aspectRatioFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent; // Fills, crops edges
                    aspectRatioFitter.aspectRatio = width / height;
                    break;
                case AspectRatio.Stretch:
                    aspectRatioFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent; // Stretches to fill parent
                    aspectRatioFitter.aspectRatio = (float) Screen.width / Screen.height;
                    break;
                default:
                    Debug.LogError($"[Video] Unknown aspect ratio: {_currentAspectRatio}");
                    // An unhandled mode is logged and then throws, which ends the prepare callback
                    // before the panel is shown or playback starts.
                    throw new ArgumentOutOfRangeException();
            }
        }

        internal override void PlayVideo(string fullPath, Video video)
        {
            _currentAspectRatio = video.aspectRatio;
            
            if (video.display == VideoDisplayMode.ChromaKey)
            {
                // A colour string that fails to parse falls back to pure green; these settings
                // stay on the material until the next chroma-key video sets them again.
                chromaKeyMaterial.SetColor(ChromaKeyColor, ColorUtility.TryParseHtmlString(video.chromaKeyColor, out var chromaKeyColor) ? chromaKeyColor : Color.green);
                chromaKeyMaterial.SetFloat(ChromaKeyRange, video.chromaKeyHueRange);
                chromaKeyMaterial.SetFloat(ChromaKeyFuzziness, video.chromaKeyFuzziness);
                image.material = chromaKeyMaterial;
            }
            else
            {
                // Clearing the material keeps an earlier chroma key from applying to a plain
                // fullscreen video.
                image.material = null;
            }
            
            base.PlayVideo(fullPath, video);
        }

        protected override void OnVideoPrepared(VideoPlayer vp)
        {
            // The player's texture is only ready after preparation, so it is bound here and not in
            // PlayVideo.
            image.texture = vp.texture;
            SetAspectRatio(vp.texture.width, vp.texture.height);

            base.OnVideoPrepared(vp);
        }

        protected override void ClearVideoOutput()
        {
            base.ClearVideoOutput();
            
            if (image != null)
                image.texture = null;
        }

        protected override void ShowPanel()
        {
            base.ShowPanel();
            
            fullscreenContainer.SetActive(true);
        }

        protected override void HidePanels()
        {
            base.HidePanels();
            
            fullscreenContainer.SetActive(false);
        }
    }
}
