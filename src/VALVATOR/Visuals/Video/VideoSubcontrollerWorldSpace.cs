/*
 * Shows world-space videos by swapping the main texture of a material and switching a container on
 * and off. It also moves a fullscreen quad between two configured distances as the viewscreen
 * camera of the assigned ship switches between first and third person. The material's starting
 * texture is captured in Awake and put back whenever the output is cleared. Starts and stops are
 * reported through RecordWorldSpaceVideoPlayingCommandSignal.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.Video;

namespace VALVATOR.Visuals.Video
{
    public class VideoSubcontrollerWorldSpace : VideoSubcontrollerBase
    {
        [Header("World Space References")]
        [SerializeField]
        private Material material;
        [SerializeField] private GameObject container;
        
        [Header("1st and 3rd Person")]
        [SerializeField]
        private FullscreenQuad fullscreenQuad;
        [SerializeField]
        private float firstPersonDistance;
        [SerializeField]
        private float thirdPersonDistance;
        
        /// <summary>
        /// Texture the material had before any video played; ClearVideoOutput restores it.
        /// </summary>
        private Texture _defaultTexture;
        
        protected override ASignal<int, string> RecordVideoPlayingSignal => Signals.Get<RecordWorldSpaceVideoPlayingCommandSignal>();

        /// <summary>
        /// Only WorldSpace videos play here; fullscreen and chroma-key videos belong to the
        /// fullscreen subcontroller.
        /// </summary>
        protected override bool PlaysDisplayMode(VideoDisplayMode displayMode) => displayMode == VideoDisplayMode.WorldSpace;
        
        private void Awake()
        {
            if (material != null)
                _defaultTexture = material.mainTexture;
            
            Signals.Get<ViewscreenCameraPositionChangedSignal>().AddListener(OnViewscreenPositionChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<ViewscreenCameraPositionChangedSignal>().RemoveListener(OnViewscreenPositionChanged);
        }

        protected override void OnVideoPrepared(VideoPlayer vp)
        {
            // Bound before the base shows the container and starts playback, so the first visible
            // frame comes from the video.
            material.mainTexture = vp.texture;
            
            base.OnVideoPrepared(vp);
        }

        protected override void ClearVideoOutput()
        {
            base.ClearVideoOutput();

            if (material != null)
                material.mainTexture = _defaultTexture;
        }

        protected override void ShowPanel()
        {
            base.ShowPanel();
            
            container.SetActive(true);
        }

        protected override void HidePanels()
        {
            base.HidePanels();
            
            container.SetActive(false);
        }
        
        /// <summary>
        /// Only this ship's camera changes move the quad; an unknown enum value is logged and
        /// leaves the distance unchanged.
        /// </summary>
        private void OnViewscreenPositionChanged(int targetObjectId, ViewscreenCameraPosition value)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            switch (value)
            {
                case ViewscreenCameraPosition.FirstPerson:
                    fullscreenQuad.SetDistance(firstPersonDistance);
                    break;
                case ViewscreenCameraPosition.ThirdPerson:
                    fullscreenQuad.SetDistance(thirdPersonDistance);
                    break;
                default:
                    Debug.LogError($"[VideoSubcontrollerWorldSpace] Unknown ViewscreenPosition: {value}");
                    break;
            }
        }
    }
}
