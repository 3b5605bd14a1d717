/*
 * Holds six networked volume levels for the object identified by spawnedObject. A
 * SetVolumeCommandSignal runs CmdSetVolume on the server, which parses the cue JSON and assigns
 * one level through its Network property; Mirror syncs the level, and the hook dispatches
 * VolumeChangedSignal with the object id, the channel name and the new value. Save requests read
 * the levels into VolumeSaveData, load requests write them back on the server, and
 * RefreshHookSignal re-sends all six.
 */
using Mirror;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Audio
{
    public partial class VolumeState : NetworkBehaviour
    {
        [SerializeField] private IdentifiableObject spawnedObject;

        /// <summary>
        /// Assigning a level through its Network-prefixed property, not through the field, is what
        /// syncs it and runs its hook.
        /// </summary>
        [Space(10f)] [SyncVar(hook = nameof(MasterChangedHook))] [SerializeField]
        private float master = 100f;

        [SyncVar(hook = nameof(MusicChangedHook))] [SerializeField]
        private float music = 100f;

        [SyncVar(hook = nameof(SoundEffectsChangedHook))] [SerializeField]
        private float soundEffects = 100f;

        [SyncVar(hook = nameof(EngineHumChangedHook))] [SerializeField]
        private float engineHum = 100f;

        [SyncVar(hook = nameof(AmbienceChangedHook))] [SerializeField]
        private float ambience = 100f;

        [SyncVar(hook = nameof(VideoChangedHook))] [SerializeField]
        private float video = 100f;

        private void Awake()
        {
            // Listeners are attached in Awake and detached in OnDestroy, so every instance hears
            // every signal and filters by object id itself.
            Signals.Get<SetVolumeCommandSignal>().AddListener(CmdSetVolume);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveVolumeDataSignal>().AddListener(OnSaveVolumeDataRequested);
            Signals.Get<RequestLoadVolumeDataSignal>().AddListener(OnLoadVolumeDataRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<SetVolumeCommandSignal>().RemoveListener(CmdSetVolume);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveVolumeDataSignal>().RemoveListener(OnSaveVolumeDataRequested);
            Signals.Get<RequestLoadVolumeDataSignal>().RemoveListener(OnLoadVolumeDataRequested);
        }

        /// <summary>
        /// Calling each hook with its current value as both old and new re-dispatches
        /// VolumeChangedSignal, so listeners that subscribed late get the present levels.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            MasterChangedHook(master, master);
            MusicChangedHook(music, music);
            SoundEffectsChangedHook(soundEffects, soundEffects);
            EngineHumChangedHook(engineHum, engineHum);
            AmbienceChangedHook(ambience, ambience);
            VideoChangedHook(video, video);
        }

        /// <summary>
        /// requiresAuthority false lets any client send this command; the body runs on the server.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetVolume(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            // data must hold a SetVolumeCue as JSON, e.g. {"type":"Music","value":40}; empty
            // payloads fail here too.
            if (!JsonHelper.TryDeserializeObject<SetVolumeCue>(data, out var cue))
            {
                Debug.LogError("[VolumeState] Failed to parse Set Volume cue: " + data);
                return;
            }

            // Matching on type is exact and case-sensitive, so "music" falls to the default branch
            // and changes nothing.
            switch (cue.type)
            {
                case "Master":
                    Networkmaster = cue.value;
                    break;
                case "Music":
                    Networkmusic = cue.value;
                    break;
                case "SoundEffects":
                    NetworksoundEffects = cue.value;
                    break;
                case "EngineHum":
                    NetworkengineHum = cue.value;
                    break;
                case "Ambience":
                    Networkambience = cue.value;
                    break;
                case "Video":
                    Networkvideo = cue.value;
                    break;
                default:
                    Debug.LogError($"[VolumeState] Unknown volume type: {cue.type}");
                    break;
            }
        }

        /// <summary>
        /// The hooks ignore the old value and send the same channel names that CmdSetVolume matches
        /// on.
        /// </summary>
        private void MasterChangedHook(float oldValue, float newValue)
        {
            Signals.Get<VolumeChangedSignal>().Dispatch(spawnedObject.Id, "Master", newValue);
        }

        private void MusicChangedHook(float oldValue, float newValue)
        {
            Signals.Get<VolumeChangedSignal>().Dispatch(spawnedObject.Id, "Music", newValue);
        }

        private void SoundEffectsChangedHook(float oldValue, float newValue)
        {
            Signals.Get<VolumeChangedSignal>().Dispatch(spawnedObject.Id, "SoundEffects", newValue);
        }

        private void EngineHumChangedHook(float oldValue, float newValue)
        {
            Signals.Get<VolumeChangedSignal>().Dispatch(spawnedObject.Id, "EngineHum", newValue);
        }

        private void AmbienceChangedHook(float oldValue, float newValue)
        {
            Signals.Get<VolumeChangedSignal>().Dispatch(spawnedObject.Id, "Ambience", newValue);
        }

        private void VideoChangedHook(float oldValue, float newValue)
        {
            Signals.Get<VolumeChangedSignal>().Dispatch(spawnedObject.Id, "Video", newValue);
        }

        /// <summary>
        /// Copies the six levels this instance holds right now and hands them to the callback
        /// immediately.
        /// </summary>
        private void OnSaveVolumeDataRequested(System.Action<VolumeSaveData> callback)
        {
            VolumeSaveData volumeSaveData = new VolumeSaveData()
            {
                master = master,
                music = music,
                soundEffects = soundEffects,
                engineHum = engineHum,
                ambience = ambience,
                video = video
            };

            callback.Invoke(volumeSaveData);
        }

        private void OnLoadVolumeDataRequested(VolumeSaveData data, LoadSnapshotOptions options)
        {
            // Only the server writes the levels; clients receive them through syncing.
            if (!isServer) return;
            // The options.music flag gates all six levels, not just the music level.
            if (!options.music) return;
            Networkmaster = data.master;
            Networkmusic = data.music;
            NetworksoundEffects = data.soundEffects;
            NetworkengineHum = data.engineHum;
            Networkambience = data.ambience;
            Networkvideo = data.video;
        }

        /// <summary>
        /// Payload of the Set Volume cue: type names one of the six channels, and value is 0 when
        /// the JSON leaves it out.
        /// </summary>
        [System.Serializable]
        public class SetVolumeCue
        {
            public string type = "";
            public float value;
        }
    }
}
