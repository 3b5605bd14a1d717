/*
 * Keeps six volume sliders for the assigned ship in step with the volume command and change
 * signals. Moving a slider serializes a SetVolumeCue to JSON and sends it through
 * SetVolumeCommandSignal with the ship id. An incoming VolumeChangedSignal for the same ship
 * writes the value back into the matching slider through SetValueWithoutNotify, so the update is
 * not sent out again as a new command. The channel names are plain strings that must match in both
 * directions.
 */
using deVoid.Utils;
using Template.Scripts.Utilities;
using VALVATOR.Audio;
using static VALVATOR.Audio.VolumeState;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using UnityEngine;

using VALVATOR.UI;


namespace VALVATOR.FlightDirector
{
    public class FdVolumeController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        /// <summary>
        /// Each slider maps to one channel name, used both in OnSetVolume and in the callbacks
        /// below.
        /// </summary>
        [SerializeField] private SliderEntryWidget master, music, soundEffects, engineHum, ambience, video;

        #region Unity Methods

        private void Awake()
        {
            Signals.Get<VolumeChangedSignal>().AddListener(OnSetVolume);

            master.OnValueChanged += OnMasterChanged;
            music.OnValueChanged += OnMusicChanged;
            soundEffects.OnValueChanged += OnSoundEffectsChanged;
            engineHum.OnValueChanged += OnEngineHumChanged;
            ambience.OnValueChanged += OnAmbienceChanged;
            video.OnValueChanged += OnVideoChanged;
        }

        /// <summary>
        /// Undoes each subscription made in Awake.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<VolumeChangedSignal>().RemoveListener(OnSetVolume);

            master.OnValueChanged -= OnMasterChanged;
            music.OnValueChanged -= OnMusicChanged;
            soundEffects.OnValueChanged -= OnSoundEffectsChanged;
            engineHum.OnValueChanged -= OnEngineHumChanged;
            ambience.OnValueChanged -= OnAmbienceChanged;
            video.OnValueChanged -= OnVideoChanged;
        }

        /// <summary>
        /// Ignores updates for other ships. The string switch is case-sensitive, and an unknown
        /// name logs an error without touching any slider.
        /// </summary>
        private void OnSetVolume(int targetObjectId, string volumeName, float newVolume)
        {
            if (targetObjectId != assignedShip.Id) return;

            switch (volumeName)
            {
                case "Master":
                    master.SetValueWithoutNotify(newVolume);

                    break;

                case "Music":
                    music.SetValueWithoutNotify(newVolume);

                    break;

                case "SoundEffects":
                    soundEffects.SetValueWithoutNotify(newVolume);

                    break;

                case "EngineHum":
                    engineHum.SetValueWithoutNotify(newVolume);

                    break;

                case "Ambience":
                    ambience.SetValueWithoutNotify(newVolume);

                    break;

                case "Video":
                    video.SetValueWithoutNotify(newVolume);

                    break;

                default:
                    Debug.LogError($"[FdVolumeController] Unknown volume name: {volumeName}");

                    break;
            }
        }

        #endregion Unity Methods

        #region UI Callbacks

        private void OnMasterChanged(float value)
        {
            SendVolumeChangedCommand("Master", value);
        }

        private void OnMusicChanged(float value)
        {
            SendVolumeChangedCommand("Music", value);
        }

        private void OnSoundEffectsChanged(float value)
        {
            SendVolumeChangedCommand("SoundEffects", value);
        }

        private void OnEngineHumChanged(float value)
        {
            SendVolumeChangedCommand("EngineHum", value);
        }

        private void OnAmbienceChanged(float value)
        {
            SendVolumeChangedCommand("Ambience", value);
        }

        private void OnVideoChanged(float value)
        {
            SendVolumeChangedCommand("Video", value);
        }

        /// <summary>
        /// Wraps the channel name and value into one JSON command. If TrySerializeObject reports
        /// failure, no command is dispatched.
        /// </summary>
        private void SendVolumeChangedCommand(string volumeName, float value)
        {
            if (JsonHelper.TrySerializeObject(new SetVolumeCue
                                              {
                                                  type = volumeName,
                                                  value = value
                                              },
                                              out var json))
            {
                Signals.Get<SetVolumeCommandSignal>().Dispatch(assignedShip.Id, json);
            }
        }

        #endregion UI Callbacks
    }
}
