/*
 * Keeps the synced skybox settings for one spawned object and relays them to the rest of the
 * program through signals. Command signals carry a target id and a JSON cue, which is parsed and
 * clamped, and the result is written to the SyncVar fields. Mirror then runs the change hooks,
 * each of which dispatches a changed signal tagged with the object's id. RefreshHooks replays
 * every hook with the current values. The snapshot handlers copy the five settings into and out of
 * EnvironmentSaveData, and loading applies only on the server. Listeners are added in Awake and
 * removed in OnDestroy.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using System;
using Template.Scripts.Utilities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VALVATOR.Visuals
{
  public partial class EnvironmentState : NetworkBehaviour
  {
    /// <summary>
    /// Its Id is checked against every incoming target id and tags every outgoing signal, so it
    /// must be assigned before any signal arrives.
    /// </summary>
    [SerializeField]
    private IdentifiableObject spawnedObject;

    [Header("Skybox")]
    [SyncVar(hook = nameof(SkyboxChangedHook))]
    [SerializeField]
    private string skybox = "";

    [SyncVar(hook = nameof(TintColorChangedHook))]
    [SerializeField]
    private string tintColor = "#808080";

    [SyncVar(hook = nameof(ExposureChangedHook))]
    [SerializeField]
    [Range(0, 8)]
    private float exposure = 1f;

    [SyncVar(hook = nameof(RotationChangedHook))]
    [SerializeField]
    [Range(0f, 360f)]
    private float rotation;

    [SyncVar(hook = nameof(TransitionDurationChangedHook))]
    [SerializeField]
    [Range(0.01f, 60)]
    private float transitionDuration = 1f;

    #region Unity Events
    /// <summary>
    /// The command methods are registered directly as listeners, so dispatching a command signal
    /// goes through Mirror's command call instead of changing the fields locally.
    /// </summary>
    private void Awake()
    {
      //Listen for signals.
      Signals.Get<SetSkyboxCommandSignal>().AddListener(CmdSetSkybox);
      Signals.Get<SetSkyboxExposureCommandSignal>().AddListener(CmdSetSkyboxExposure);
      Signals.Get<SetSkyboxRotationCommandSignal>().AddListener(CmdSetSkyboxRotation);

      Signals.Get<RequestSkyboxSignal>().AddListener(OnSkyboxRequested);

      Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
      Signals.Get<RequestSaveEnvironmentDataSignal>().AddListener(OnSaveEnvironmentDataRequested);
      Signals.Get<RequestLoadEnvironmentDataSignal>().AddListener(OnLoadEnvironmentDataRequested);
    }

    /// <summary>
    /// This must remove exactly the listeners added in Awake, or the signals would keep calling
    /// into a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
      //Unlisten for signals.
      Signals.Get<SetSkyboxCommandSignal>().RemoveListener(CmdSetSkybox);
      Signals.Get<SetSkyboxExposureCommandSignal>().RemoveListener(CmdSetSkyboxExposure);
      Signals.Get<SetSkyboxRotationCommandSignal>().RemoveListener(CmdSetSkyboxRotation);

      Signals.Get<RequestSkyboxSignal>().RemoveListener(OnSkyboxRequested);

      Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
      Signals.Get<RequestSaveEnvironmentDataSignal>().RemoveListener(OnSaveEnvironmentDataRequested);
      Signals.Get<RequestLoadEnvironmentDataSignal>().RemoveListener(OnLoadEnvironmentDataRequested);
    }
    #endregion

    #region Sync Hooks
    /// <summary>
    /// Each hook gets the same value as old and new, so listeners receive the current state even
    /// when nothing has changed.
    /// </summary>
    private void RefreshHooks(int targetObjectId)
    {
      if (spawnedObject.Id != targetObjectId)
        return;

      SkyboxChangedHook(skybox, skybox);
      TintColorChangedHook(tintColor, tintColor);
      ExposureChangedHook(exposure, exposure);
      RotationChangedHook(rotation, rotation);
      TransitionDurationChangedHook(transitionDuration, transitionDuration);
    }

    //Skybox
    [Command(requiresAuthority = false)]
    private void CmdSetSkybox(int targetObjectId, string data)
    {
      // Every instance hears the same signal, and only the one whose object id matches acts on it.
      if (targetObjectId != spawnedObject.Id)
        return;

      SetSkyboxCue cue;
      bool parseSuccess = JsonHelper.TryDeserializeObject(data, out cue);

      if (parseSuccess)
      {
        // Absent or empty cue fields leave their setting unchanged, so a cue can update just part
        // of the state. For example, a cue holding only Exposure = 12 sets exposure to 8 and
        // leaves the rest as they were.
        if (cue.TransitionDuration.HasValue)
          transitionDuration = Mathf.Clamp(cue.TransitionDuration.Value, 0.01f, 60);

        if (!string.IsNullOrEmpty(cue.skybox))
          skybox = cue.skybox;

        if (!string.IsNullOrEmpty(cue.tintColor))
          tintColor = cue.tintColor;

        if (cue.Exposure.HasValue)
          exposure = Mathf.Clamp(cue.Exposure.Value, 0.0f, 8);

        // Clamping does not wrap the value, so -30 becomes 0, not 330.
        if (cue.Rotation.HasValue)
          rotation = Mathf.Clamp(cue.Rotation.Value, 0f, 360f);
      }
      else
        Debug.LogError($"[EnvironmentState] Failed to parse Set Skybox cue: {data}");
    }

    /// <summary>
    /// The old value is ignored, and listeners get only the new value with the object id.
    /// </summary>
    private void SkyboxChangedHook(string oldValue, string newValue)
    {
      Signals.Get<SkyboxChangedSignal>().Dispatch(spawnedObject.Id, newValue);
    }

    /// <summary>
    /// Answers synchronously with the value held by whichever peer handles the request.
    /// </summary>
    private void OnSkyboxRequested(Action<string> callback)
    {
      callback.Invoke(skybox);
    }

    //TintColor
    private void TintColorChangedHook(string oldValue, string newValue)
    {
      Signals.Get<SkyboxTintColorChangedSignal>().Dispatch(spawnedObject.Id, newValue);
    }

    //Exposure
    [Command(requiresAuthority = false)]
    private void CmdSetSkyboxExposure(int targetObjectId, string data)
    {
      if (targetObjectId != spawnedObject.Id)
        return;

      MultipurposeFloatValueCue cue;
      bool parseSuccess = JsonHelper.TryDeserializeObject(data, out cue);

      if (!parseSuccess)
      {
        Debug.LogError($"[EnvironmentState] Failed to parse Set Skybox Exposure cue: {data}");
        return;
      }

      // Values outside 0 to 8 are clamped, so 9.5 is stored as 8.
      exposure = Mathf.Clamp(cue.value, 0.0f, 8f);
    }

    private void ExposureChangedHook(float oldValue, float newValue)
    {
      Signals.Get<SkyboxExposureChangedSignal>().Dispatch(spawnedObject.Id, newValue);
    }

    //Rotation
    [Command(requiresAuthority = false)]
    private void CmdSetSkyboxRotation(int targetObjectId, string data)
    {
      if (targetObjectId != spawnedObject.Id)
        return;

      MultipurposeFloatValueCue cue;
      bool parseSuccess = JsonHelper.TryDeserializeObject(data, out cue);

      if (!parseSuccess)
      {
        Debug.LogError($"[EnvironmentState] Failed to parse Set Skybox Rotation cue: {data}");
        return;
      }

      rotation = Mathf.Clamp(cue.value, 0f, 360f);
    }

    private void RotationChangedHook(float oldValue, float newValue)
    {
      Signals.Get<SkyboxRotationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
    }

    //Transition Duration
    private void TransitionDurationChangedHook(float oldValue, float newValue)
    {
      Signals.Get<SkyboxTransitionDurationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
    }
    #endregion

    #region Snapshots
    /// <summary>
    /// Builds the snapshot from the values held by whichever peer handles the request.
    /// </summary>
    private void OnSaveEnvironmentDataRequested(Action<EnvironmentSaveData> callback)
    {
      EnvironmentSaveData data = new EnvironmentSaveData()
      {
        skybox = skybox,
        tintColor = tintColor,
        exposure = exposure,
        rotation = rotation,
        transitionDuration = transitionDuration
      };

      callback.Invoke(data);
    }

    private void OnLoadEnvironmentDataRequested(EnvironmentSaveData data, LoadSnapshotOptions options)
    {
      // SyncVars are written only on the server, so clients skip the load.
      if (isServer == false)
        return;

      if (options.environment == false)
        return;

      // Snapshot values are assigned as stored, without the clamping that the command paths apply.
      transitionDuration = data.transitionDuration;
      skybox = data.skybox;
      tintColor = data.tintColor;
      exposure = data.exposure;
      rotation = data.rotation;
    }
    #endregion

    /// <summary>
    /// The nullable floats let a cue tell a missing value apart from an explicit zero.
    /// </summary>
    [Serializable]
    public class SetSkyboxCue
    {
      public string skybox;

      public string tintColor;

      public float? Exposure;

      public float? Rotation;

      public float? TransitionDuration;
    }
  }
}
