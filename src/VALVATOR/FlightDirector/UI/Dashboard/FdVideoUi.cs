/*
 * Lets the director pick a video by label from a combo box and play or stop it on the assigned
 * ship through cues. Labels come from the loader's load event and fill the combo box, and a
 * selected label is mapped back to a video id, which the play cue carries. All listeners exist
 * only while the component is enabled, so this component does not react to a load that finishes
 * while it is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using VALVATOR.Visuals.Video;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdVideoUi : MonoBehaviour
    {
        [SerializeField] private CoreTypes.AssignedShip assignedShip;
        [SerializeField] private VideoLoader videoLoader;
        [SerializeField] private UnityEngine.UI.Extensions.AutoCompleteComboBoxModified videoComboBox;
        [SerializeField] private Button playButton;
        [SerializeField] private Button stopButton;

        private string _selectedVideoId;

        private void OnEnable()
        {
            videoLoader.OnVideosLoaded += OnVideosLoaded;
            videoComboBox.OnItemSelected.AddListener(OnVideoSelected);
            playButton.onClick.AddListener(OnPlayVideo);
            stopButton.onClick.AddListener(OnStopVideo);
        }

        private void OnDisable()
        {
            videoLoader.OnVideosLoaded -= OnVideosLoaded;
            videoComboBox.OnItemSelected.RemoveListener(OnVideoSelected);
            playButton.onClick.RemoveListener(OnPlayVideo);
            stopButton.onClick.RemoveListener(OnStopVideo);
        }
        
        private void OnVideosLoaded(List<Video> videos)
        {
            List<string> options = videos.Select(v => v.label).ToList();
            
            // An empty list leaves the combo box's previous options in place.
            if (options.Count == 0)
            {
                Debug.LogWarning($"[{nameof(FdVideoUi)}] No videos found.");
                return;
            }
            
            videoComboBox.SetAvailableOptions(options);
            videoComboBox.SelectItemIndex(0);
        }
        
        private void OnPlayVideo()
        {
            // Nothing plays until a label has resolved to a video with a non-empty id.
            if (string.IsNullOrEmpty(_selectedVideoId))
            {
                return;
            }
            Cue.CreateAndExecute("Visuals.PlayVideo", new { id=_selectedVideoId }, assignedShip.Id);
        }
        
        private void OnStopVideo()
        {
            Cue.CreateAndExecute("Visuals.StopVideo", new { }, assignedShip.Id);
        }
        
        private void OnVideoSelected(string videoLabel)
        {
            // The lookup goes by label, so if labels repeat, the first matching video wins.
            Video video = videoLoader.Videos.FirstOrDefault(v => v.label == videoLabel);
            if (video == null)
            {
                Debug.LogWarning($"[{nameof(FdVideoUi)}] Video '{videoLabel}' not found.");
                return;
            }
            SelectVideo(video.id);
        }
        
        private void SelectVideo(string id)
        {
            _selectedVideoId = id;
            // Play stays clickable only while the selection holds a non-empty id.
            playButton.interactable = !string.IsNullOrEmpty(_selectedVideoId);
        }
    }
}
