/*
 * Declares the signal types that pass commands, change notices and requests between systems
 * through deVoid Signals, where each class is its own key and so has its own listener list. Most
 * take an int as first argument. Command signals mostly carry a string, while the paired changed
 * signals carry a typed value such as a float, bool or Vector3. Request signals carry a callback
 * that the listener answers through. Dispatching one type never reaches listeners of another, even
 * when their argument lists match.
 */
using deVoid.Utils;
using System;
using UnityEngine;

namespace VALVATOR.CoreTypes.Messaging {
    /// <summary>
    /// Takes only a string, with no leading int, unlike most signals here.
    /// </summary>
    public class DebugLogCommandSignal : ASignal<string> { }

    /// <summary>
    /// Helm throttle has two command forms, one with a float and one with a string, and both share
    /// the int first argument with the changed signal below.
    /// </summary>
    public class SetHelmThrottleCommandSignal : ASignal<int, float> { }
    public class SetHelmThrottleStringCommandSignal : ASignal<int, string> { }
    public class HelmThrottleChangedSignal : ASignal<int, float> { }
    /// <summary>
    /// Request shape: the dispatcher passes a callback taking an int and a float, and that callback
    /// runs only if a listener invokes it.
    /// </summary>
    public class RequestHelmThrottleSignal : ASignal<int, Action<int, float>> { }
    public class MaxConstrainedThrottleChangedSignal : ASignal<int, float> { }
    public class SetHelmHorizontalCommandSignal : ASignal<int, float> { }
    public class SetHelmVerticalCommandSignal : ASignal<int, float> { }

    /// <summary>
    /// The Fd throttle, horizontal and vertical signals have the same argument shapes as their helm
    /// counterparts but are separate types, so their listener lists stay apart.
    /// </summary>
    public class SetFdThrottleCommandSignal : ASignal<int, float> { }
    public class FdThrottleChangedSignal : ASignal<int, float> { }
    public class SetFdHorizontalCommandSignal : ASignal<int, float> { }
    public class SetFdVerticalCommandSignal : ASignal<int, float> { }
    /// <summary>
    /// Override commands carry a string while the matching changed signals report a bool.
    /// </summary>
    public class SetFdSteeringOverrideCommandSignal : ASignal<int, string> { }
    public class SetFdThrottleOverrideCommandSignal : ASignal<int, string> { }
    public class FdSteeringOverrideChangedSignal : ASignal<int, bool> { }
    public class FdThrottleOverrideChangedSignal : ASignal<int, bool> { }

    /// <summary>
    /// Boosting follows the same shape: a string command paired with a bool changed signal.
    /// </summary>
    public class SetBoostingCommandSignal : ASignal<int, string> { }
    public class BoostingChangedSignal : ASignal<int, bool> { }
    public class ReorientCommandSignal : ASignal<int> { }
    public class SetShipPositionCommandSignal : ASignal<int, string> { }
    public class ShowGuidanceCommandSignal : ASignal<int, string> { }
    /// <summary>
    /// These two requests take only a callback and no int.
    /// </summary>
    public class RequestShipSpeedSignal : ASignal<Action<float>> { }
    public class RequestHardwareVerticalAxisInversionSignal : ASignal<Action<bool>> {}

    /// <summary>
    /// The volume command carries one string, while the changed signal adds both a string and a
    /// float after the int.
    /// </summary>
    public class SetVolumeCommandSignal : ASignal<int, string> { }
    public class VolumeChangedSignal : ASignal<int, string, float> { }

    public class SetMusicAlbumCommandSignal : ASignal<int, string> { }
    public class MusicAlbumChangedSignal : ASignal<int, string> { }
    public class SetMusicPlaylistCommandSignal : ASignal<int, string> { }
    public class MusicPlaylistPlayedSignal : ASignal<int, string> { }

    /// <summary>
    /// Per-effect signals add a string after the int, while the stop-all signals and their notices
    /// carry only the int.
    /// </summary>
    public class PlaySoundEffectCommandSignal : ASignal<int, string> { }
    public class StopSoundEffectCommandSignal : ASignal<int, string> { }
    public class StopAllSoundEffectsCommandSignal : ASignal<int> { }
    public class StopAllLoopingSoundEffectsCommandSignal : ASignal<int> { }
    public class PlayRandomSoundEffectCommandSignal : ASignal<int, string> { }
    public class SoundEffectPlayedSignal : ASignal<int, string> { }
    public class SoundEffectStoppedSignal : ASignal<int, string> { }
    public class AllSoundEffectsStoppedSignal : ASignal<int> { }
    public class AllLoopingSoundEffectsStoppedSignal : ASignal<int> { }
    /// <summary>
    /// Carry no arguments, so listeners learn only that loading happened.
    /// </summary>
    public class SoundEffectsLoadedSignal : ASignal { }
    public class FdSoundEffectsLoadedSignal : ASignal { }
    /// <summary>
    /// Clip lookups reply through a callback with an AudioClip and a bool, and the Fd variant is a
    /// separate type with its own listener list.
    /// </summary>
    public class RequestSoundEffectAudioClipSignal : ASignal<string, Action<AudioClip, bool>> { }
    public class FdRequestSoundEffectAudioClipSignal : ASignal<string, Action<AudioClip, bool>> { }
    /// <summary>
    /// Path-to-id lookups take a string and reply with a string through the callback.
    /// </summary>
    public class RequestSoundEffectIdFromPathSignal : ASignal<string, Action<string>> { }
    public class FdRequestSoundEffectIdFromPathSignal : ASignal<string, Action<string>> { }

    /// <summary>
    /// Skybox commands carry strings, while exposure, rotation and transition duration changes come
    /// back as floats and tint color as a string.
    /// </summary>
    public class SetSkyboxCommandSignal : ASignal<int, string> { }
    public class SetSkyboxExposureCommandSignal : ASignal<int, string> { }
    public class SetSkyboxRotationCommandSignal : ASignal<int, string> { }
    public class SkyboxChangedSignal : ASignal<int, string> { }
    public class SkyboxTintColorChangedSignal : ASignal<int, string> { }
    public class SkyboxExposureChangedSignal : ASignal<int, float> { }
    public class SkyboxRotationChangedSignal : ASignal<int, float> { }
    public class SkyboxTransitionDurationChangedSignal : ASignal<int, float> { }
    /// <summary>
    /// Answers with the skybox as a string through the callback and takes no int.
    /// </summary>
    public class RequestSkyboxSignal : ASignal<Action<string>> { }

    public class PlayVideoCommandSignal : ASignal<int, string> { }
    public class VideoPlayedSignal : ASignal<int, string> { }
    public class StopVideoCommandSignal : ASignal<int> { }
    public class VideoStoppedSignal : ASignal<int> { }
    /// <summary>
    /// Same string-in, string-back callback shape as the sound effect path lookups, but for videos.
    /// </summary>
    public class RequestVideoIdFromPathSignal : ASignal<string, Action<string>> { }
    public class RecordFullscreenVideoPlayingCommandSignal : ASignal<int, string> { }
    public class RecordWorldSpaceVideoPlayingCommandSignal : ASignal<int, string> { }
    public class PlayingVideoIdChangedSignal : ASignal<int, string> { }
    /// <summary>
    /// Image requests answer with a Sprite through the callback, and the release signal takes the
    /// same string with no callback.
    /// </summary>
    public class RequestViewscreenImageSignal : ASignal<string, Action<Sprite>> { }
    public class ReleaseViewscreenImageSignal : ASignal<string> { }

    public class SetViewscreenCameraPositionCommandSignal : ASignal<int, string> { }
    /// <summary>
    /// The command sends a string, but the changed signal carries a ViewscreenCameraPosition value.
    /// </summary>
    public class ViewscreenCameraPositionChangedSignal : ASignal<int, ViewscreenCameraPosition> { }
    /// <summary>
    /// Passes a GameObject and no int.
    /// </summary>
    public class ViewscreenAttacherArrivedSignal : ASignal<GameObject> { }

    public class SetViewscreenOverlayCommandSignal : ASignal<int, string> { }
    public class StopViewscreenOverlayCommandSignal : ASignal<int> { }
    public class ViewscreenOverlayStoppedSignal : ASignal<int> { }

    /// <summary>
    /// Effect commands and their played notices carry only the int.
    /// </summary>
    public class PlayHyperjumpEffectCommandSignal : ASignal<int> { }
    public class HyperjumpEffectPlayedSignal : ASignal<int> { }
    public class PlayExitHyperspaceEffectCommandSignal : ASignal<int> { }
    public class ExitHyperspaceEffectPlayedSignal : ASignal<int> { }

    /// <summary>
    /// Each toggle from space motion effects to chromatic aberration pairs a string command with a
    /// bool changed signal.
    /// </summary>
    public class SetSpaceMotionEffectsCommandSignal : ASignal<int, string> { }
    public class SpaceMotionEffectsChangedSignal : ASignal<int, bool> { }
    public class SetInfiniteAsteroidFieldCommandSignal : ASignal<int, string> { }
    public class InfiniteAsteroidFieldChangedSignal : ASignal<int, bool> { }
    public class SetInfiniteGasCloudCommandSignal : ASignal<int, string> { }
    public class InfiniteGasCloudChangedSignal : ASignal<int, bool> { }
    public class SetHeadlightCommandSignal : ASignal<int, string> { }
    public class HeadlightChangedSignal : ASignal<int, bool> { }
    /// <summary>
    /// Stage light intensity and rotation differ: their changes come back as a float and a Vector3.
    /// </summary>
    public class SetStageLightIntensityCommandSignal : ASignal<int, string> { }
    public class StageLightIntensityChangedSignal : ASignal<int, float> { }
    public class SetStageLightRotationCommandSignal : ASignal<int, string> { }
    public class StageLightRotationChangedSignal : ASignal<int, Vector3> { }
    public class SetBloomCommandSignal : ASignal<int, string> { }
    public class BloomChangedSignal : ASignal<int, bool> { }
    public class SetVignetteCommandSignal : ASignal<int, string> { }
    public class VignetteChangedSignal : ASignal<int, bool> { }
    public class SetLensFlaresCommandSignal : ASignal<int, string> { }
    public class LensFlaresChangedSignal : ASignal<int, bool> { }
    public class SetChromaticAberrationCommandSignal : ASignal<int, string> { }
    public class ChromaticAberrationChangedSignal : ASignal<int, bool> { }
    /// <summary>
    /// Shake command and notice carry only the int, while the two allow signals report separate
    /// bools for viewscreen and crew stations.
    /// </summary>
    public class ShakeViewscreenCameraCommandSignal : ASignal<int> { }
    public class ViewscreenCameraShakenSignal : ASignal<int> { }
    public class AllowCameraShakeOnViewscreenChangedSignal : ASignal<int, bool> { }
    public class AllowCameraShakeOnCrewStationsChangedSignal : ASignal<int, bool> { }

    /// <summary>
    /// Takes no int: a string command paired with a bool changed signal.
    /// </summary>
    public class SetTimeRunningCommandSignal : ASignal<string> { }
    public class TimeRunningChangedSignal : ASignal<bool> { }

    /// <summary>
    /// Spawn commands carry a string and the requested signal a SpawnCharacterInfo, while despawn
    /// keeps a string throughout.
    /// </summary>
    public class SpawnCharacterCommandSignal : ASignal<string> { }
    public class SpawnCharacterRequestedSignal : ASignal<SpawnCharacterInfo> { }
    public class DespawnCharacterCommandSignal : ASignal<string> { }
    public class DespawnCharacterRequestedSignal : ASignal<string> { }
    /// <summary>
    /// Deletion takes only an int, unlike spawn and despawn.
    /// </summary>
    public class DeleteCharacterCommandSignal : ASignal<int> { }
}
