/*
 * Keeps one spawned object's visual-effect settings as Mirror SyncVars and connects them to the
 * global signal bus. Local signals carry a target object id. The matching command runs on the
 * server, parses a JSON cue and stores the value. Mirror then replicates the value, and each
 * change hook re-dispatches it as a "changed" signal tagged with the object id. One-shot effects
 * (hyperjump, exit hyperspace, viewscreen shake) keep no state and go out as client RPCs instead.
 * Listeners are added in Awake and removed in OnDestroy. Save requests read the current values,
 * while load and stage-clear requests write only on the server.
 */
using System;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Visuals.Effects
{
    public partial class VisualEffectsState : NetworkBehaviour
    {
        #region Properties

        /// <summary>
        /// Identity filter: every command and RefreshHooks compare its Id with the incoming
        /// targetObjectId, so many instances can share the global signal bus and only the matching
        /// one acts. The same Id is the first argument of every signal this class dispatches.
        /// </summary>
        [SerializeField]
        private IdentifiableObject spawnedObject;

        #region Environment

        /// <summary>
        /// In this class every write to these SyncVars happens in server-side code: commands, the
        /// isServer-guarded handlers and OnStartServer. Mirror copies each change to clients and
        /// calls the named hook, which turns the value into a signal. The initializers are the
        /// values in effect until something writes them.
        /// </summary>
        [Header("Environment")]

        [SyncVar(hook = nameof(SpaceMotionEffectsChangedHook))]
        [SerializeField]
        private bool spaceMotionEffects = true;
        [SyncVar(hook = nameof(InfiniteAsteroidFieldChangedHook))]
        [SerializeField]
        private bool infiniteAsteroidField;
        [SyncVar(hook = nameof(InfiniteGasCloudChangedHook))]
        [SerializeField]
        private bool infiniteGasCloud;

        [SyncVar(hook = nameof(HeadlightChangedHook))]
        [SerializeField]
        private bool headlight;

        #endregion

        #region Lighting

        /// <summary>
        /// The float from the cue is stored exactly as received, with no clamping or range check.
        /// </summary>
        [Header("Lighting")]

        [SyncVar(hook = nameof(StageLightIntensityChangedHook))]
        [SerializeField]
        private float stageLightIntensity = 1f;
        /// <summary>
        /// Replaced as a whole Vector3 taken straight from the cue, so a hook always receives all
        /// three components together.
        /// </summary>
        [SyncVar(hook = nameof(StageLightRotationChangedHook))]
        [SerializeField]
        private Vector3 stageLightRotation = new(0f, 0f, 0f);

        #endregion

        #region Post Processing

        /// <summary>
        /// All four post-processing flags start enabled until a command or a load changes them.
        /// </summary>
        [Header("Post Processing")]

        [SyncVar(hook = nameof(BloomChangedHook))]
        [SerializeField]
        private bool bloom = true;
        [SyncVar(hook = nameof(VignetteChangedHook))]
        [SerializeField]
        private bool vignette = true;
        [SyncVar(hook = nameof(LensFlaresChangedHook))]
        [SerializeField]
        private bool lensFlares = true;
        [SyncVar(hook = nameof(ChromaticAberrationChangedHook))]
        [SerializeField]
        private bool chromaticAberration = true;

        #endregion

        #region Viewscreen Camera

        /// <summary>
        /// These two permission flags have no command in this class and are not in the save data.
        /// Their only writer is OnStartServer, which reads them from the host's PlayerPrefs.
        /// </summary>
        [Header("Viewscreen Camera")]

        [SyncVar(hook = nameof(AllowCameraShakeOnViewscreenChangedHook))]
        [SerializeField]
        private bool allowCameraShakeOnViewscreen = true;
        [SyncVar(hook = nameof(AllowCameraShakeOnCrewStationsChangedHook))]
        [SerializeField]
        private bool allowCameraShakeOnCrewStations = true;

        #endregion

        /// <summary>
        /// Stores a ViewscreenCameraPosition as its int value, and the hook casts it back. The
        /// command only ever writes ThirdPerson or FirstPerson, but PlayerPrefs and loaded data
        /// pass through whatever int they hold.
        /// </summary>
        [SyncVar(hook = nameof(ViewscreenCameraPositionChangedHook))]
        [SerializeField]
        private int viewscreenCameraPosition = 0;

        #endregion

        #region Unity Callbacks

        /// <summary>
        /// Each command method is itself the listener, so a local Dispatch calls the Mirror command
        /// stub. On a client the call is sent to the server; on the server it runs in place. The
        /// subscriptions last until OnDestroy.
        /// </summary>
        private void Awake()
        {
            // These two signals pass only the target id and no cue data, because the effects are
            // fire-and-forget.
            Signals.Get<PlayHyperjumpEffectCommandSignal>().AddListener(CmdPlayHyperjumpEffect);
            Signals.Get<PlayExitHyperspaceEffectCommandSignal>().AddListener(CmdPlayExitHyperspaceEffect);

            Signals.Get<SetSpaceMotionEffectsCommandSignal>().AddListener(CmdSetSpaceMotionEffects);

            Signals.Get<SetInfiniteAsteroidFieldCommandSignal>().AddListener(CmdSetInfiniteAsteroidField);
            Signals.Get<SetInfiniteGasCloudCommandSignal>().AddListener(CmdSetInfiniteGasCloud);

            Signals.Get<SetHeadlightCommandSignal>().AddListener(CmdSetHeadlight);

            Signals.Get<SetStageLightIntensityCommandSignal>().AddListener(CmdSetStageLightIntensity);
            Signals.Get<SetStageLightRotationCommandSignal>().AddListener(CmdSetStageLightRotation);

            Signals.Get<SetBloomCommandSignal>().AddListener(CmdSetBloom);
            Signals.Get<SetVignetteCommandSignal>().AddListener(CmdSetVignette);
            Signals.Get<SetLensFlaresCommandSignal>().AddListener(CmdSetLensFlares);
            Signals.Get<SetChromaticAberrationCommandSignal>().AddListener(CmdSetChromaticAberration);

            Signals.Get<ShakeViewscreenCameraCommandSignal>().AddListener(CmdShakeViewscreenCamera);
            Signals.Get<SetViewscreenCameraPositionCommandSignal>().AddListener(CmdSetViewscreenCameraPosition);

            // The stage-clear signal has no id parameter, so every instance reacts to it.
            Signals.Get<RequestClearStageSignal>().AddListener(OnRequestClearStage);

            // RefreshHooks lets other code ask for the current state to be re-broadcast without
            // changing it.
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);

            // Save and load requests also carry no id, so every instance responds, and a save
            // callback is invoked once per instance.
            Signals.Get<RequestSaveVisualEffectsDataSignal>().AddListener(OnSaveVisualEffectsDataRequested);
            Signals.Get<RequestLoadVisualEffectsDataSignal>().AddListener(OnLoadVisualEffectsDataRequested);

        }

        /// <summary>
        /// This must remove the same delegates Awake added; one left behind would keep the signal
        /// calling this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<PlayHyperjumpEffectCommandSignal>().RemoveListener(CmdPlayHyperjumpEffect);
            Signals.Get<PlayExitHyperspaceEffectCommandSignal>().RemoveListener(CmdPlayExitHyperspaceEffect);

            Signals.Get<SetSpaceMotionEffectsCommandSignal>().RemoveListener(CmdSetSpaceMotionEffects);

            Signals.Get<SetInfiniteAsteroidFieldCommandSignal>().RemoveListener(CmdSetInfiniteAsteroidField);
            Signals.Get<SetInfiniteGasCloudCommandSignal>().RemoveListener(CmdSetInfiniteGasCloud);

            Signals.Get<SetHeadlightCommandSignal>().RemoveListener(CmdSetHeadlight);

            Signals.Get<SetStageLightIntensityCommandSignal>().RemoveListener(CmdSetStageLightIntensity);
            Signals.Get<SetStageLightRotationCommandSignal>().RemoveListener(CmdSetStageLightRotation);

            Signals.Get<SetBloomCommandSignal>().RemoveListener(CmdSetBloom);
            Signals.Get<SetVignetteCommandSignal>().RemoveListener(CmdSetVignette);
            Signals.Get<SetLensFlaresCommandSignal>().RemoveListener(CmdSetLensFlares);
            Signals.Get<SetChromaticAberrationCommandSignal>().RemoveListener(CmdSetChromaticAberration);

            Signals.Get<ShakeViewscreenCameraCommandSignal>().RemoveListener(CmdShakeViewscreenCamera);
            Signals.Get<SetViewscreenCameraPositionCommandSignal>().RemoveListener(CmdSetViewscreenCameraPosition);

            Signals.Get<RequestClearStageSignal>().RemoveListener(OnRequestClearStage);

            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);

            Signals.Get<RequestSaveVisualEffectsDataSignal>().RemoveListener(OnSaveVisualEffectsDataRequested);
            Signals.Get<RequestLoadVisualEffectsDataSignal>().RemoveListener(OnLoadVisualEffectsDataRequested);
        }

        #endregion

        #region Robust Hook Support

        /// <summary>
        /// Replays every hook with the current value as both old and new, so listeners get the
        /// present state on demand, for example after they subscribe. The hooks ignore oldValue, so
        /// passing the same value twice is enough. It runs wherever it is called, server or client,
        /// and uses that instance's local copy of each SyncVar.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            // Refresh requests meant for other objects are ignored.
            if (spawnedObject.Id != targetObjectId) return;

            SpaceMotionEffectsChangedHook(spaceMotionEffects, spaceMotionEffects);

            InfiniteAsteroidFieldChangedHook(infiniteAsteroidField, infiniteAsteroidField);
            InfiniteGasCloudChangedHook(infiniteGasCloud, infiniteGasCloud);

            HeadlightChangedHook(headlight, headlight);

            StageLightIntensityChangedHook(stageLightIntensity, stageLightIntensity);
            StageLightRotationChangedHook(stageLightRotation, stageLightRotation);

            BloomChangedHook(bloom, bloom);
            VignetteChangedHook(vignette, vignette);
            LensFlaresChangedHook(lensFlares, lensFlares);
            ChromaticAberrationChangedHook(chromaticAberration, chromaticAberration);

            AllowCameraShakeOnViewscreenChangedHook(allowCameraShakeOnViewscreen, allowCameraShakeOnViewscreen);
            AllowCameraShakeOnCrewStationsChangedHook(allowCameraShakeOnCrewStations, allowCameraShakeOnCrewStations);

            ViewscreenCameraPositionChangedHook(viewscreenCameraPosition, viewscreenCameraPosition);
        }

        #endregion

        #region Mirror Overrides

        /// <summary>
        /// Reads PlayerPrefs on the machine running the server, so the host's local preferences
        /// seed these values for all clients.
        /// </summary>
        [Server]
        public override void OnStartServer()
        {
            // Calls the base method first so Mirror's own server start handling still runs.
            base.OnStartServer();

            // A stored 1 means true. A missing key defaults to 1, which is also true. Any other
            // stored int, such as 0 or 2, gives false.
            allowCameraShakeOnViewscreen = PlayerPrefs.GetInt("Allow Camera Shake On Viewscreen", 1) == 1;
            allowCameraShakeOnCrewStations = PlayerPrefs.GetInt("Allow Camera Shake On Crew Stations", 1) == 1;
            // A missing key gives 0, which is stored without checking that it names a valid
            // position.
            viewscreenCameraPosition = PlayerPrefs.GetInt("ViewscreenCameraPosition", 0);
        }

        #endregion

        #region Networking

        #region Command: Hyperjump

        /// <summary>
        /// With requiresAuthority = false any client may call this, not only the object's owner.
        /// The id check runs on the server, so a request aimed at another object is dropped there.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPlayHyperjumpEffect(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // No state is kept; the server broadcasts once and each connected client dispatches
            // the played signal.
            ClientRpcPlayHyperjumpEffect();
        }

        [ClientRpc]
        private void ClientRpcPlayHyperjumpEffect()
        {
            // Runs on every client, including the host's local client, with that client's copy of
            // the object id.
            Signals.Get<HyperjumpEffectPlayedSignal>().Dispatch(spawnedObject.Id);
        }

        #endregion

        #region Command: Exit Hyperspace

        [Command(requiresAuthority = false)]
        private void CmdPlayExitHyperspaceEffect(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Follows the same stateless broadcast path as the hyperjump effect.
            ClientRpcPlayExitHyperspaceEffect();
        }

        [ClientRpc]
        private void ClientRpcPlayExitHyperspaceEffect()
        {
            Signals.Get<ExitHyperspaceEffectPlayedSignal>().Dispatch(spawnedObject.Id);
        }

        #endregion

        #region Command: Set Space Motion Effects

        /// <summary>
        /// Template for every setter command below. The data is the JSON of a cue object whose
        /// value field holds the new setting. On success the value is assigned to the SyncVar,
        /// which Mirror replicates. On failure the raw data is logged and the current value stays
        /// unchanged.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetSpaceMotionEffects(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // For example, a bool cue whose value is false turns space motion effects off on every
            // client once the change replicates.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                spaceMotionEffects = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Space Motion Effects cue: {data}");
            }
        }

        /// <summary>
        /// Pattern for every hook: oldValue is ignored and only the new value goes out, paired with
        /// the object id.
        /// </summary>
        private void SpaceMotionEffectsChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<SpaceMotionEffectsChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Infinite Asteroid Field

        [Command(requiresAuthority = false)]
        private void CmdSetInfiniteAsteroidField(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                infiniteAsteroidField = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Infinite Asteroid Field cue: {data}");
            }
        }

        private void InfiniteAsteroidFieldChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<InfiniteAsteroidFieldChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Infinite Gas Cloud

        [Command(requiresAuthority = false)]
        private void CmdSetInfiniteGasCloud(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                infiniteGasCloud = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Infinite Gas Cloud cue: {data}");
            }
        }

        private void InfiniteGasCloudChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<InfiniteGasCloudChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Headlight

        [Command(requiresAuthority = false)]
        private void CmdSetHeadlight(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                headlight = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Headlight cue: {data}");
            }
        }

        private void HeadlightChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<HeadlightChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Stage Light Intensity

        [Command(requiresAuthority = false)]
        private void CmdSetStageLightIntensity(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // This setter parses a float cue rather than a bool cue.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeFloatValueCue cue))
            {
                stageLightIntensity = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Stage Light Intensity cue: {data}");
            }
        }

        private void StageLightIntensityChangedHook(float oldValue, float newValue)
        {
            Signals.Get<StageLightIntensityChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Stage Light Rotation

        [Command(requiresAuthority = false)]
        private void CmdSetStageLightRotation(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // This setter parses a Vector3 cue and replaces all three components at once.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeVector3ValueCue cue))
            {
                stageLightRotation = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Stage Light Rotation cue: {data}");
            }
        }

        private void StageLightRotationChangedHook(Vector3 oldValue, Vector3 newValue)
        {
            Signals.Get<StageLightRotationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Bloom

        [Command(requiresAuthority = false)]
        private void CmdSetBloom(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                bloom = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Bloom cue: {data}");
            }
        }

        private void BloomChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<BloomChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Vignette

        [Command(requiresAuthority = false)]
        private void CmdSetVignette(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                vignette = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Vignette cue: {data}");
            }
        }

        private void VignetteChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<VignetteChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Lens Flares

        [Command(requiresAuthority = false)]
        private void CmdSetLensFlares(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                lensFlares = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Lens Flares cue: {data}");
            }
        }

        private void LensFlaresChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<LensFlaresChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Chromatic Aberration

        [Command(requiresAuthority = false)]
        private void CmdSetChromaticAberration(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                chromaticAberration = cue.value;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Chromatic Aberration cue: {data}");
            }
        }

        private void ChromaticAberrationChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<ChromaticAberrationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Shake Viewscreen Camera

        /// <summary>
        /// Shaking is a one-shot RPC. The shake signal is dispatched without looking at either
        /// allowCameraShake flag; this class does not consult them.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdShakeViewscreenCamera(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;

            ClientRpcShakeViewscreen();
        }

        [ClientRpc]
        private void ClientRpcShakeViewscreen()
        {
            Signals.Get<ViewscreenCameraShakenSignal>().Dispatch(spawnedObject.Id);
        }

        /// <summary>
        /// No command in this class changes these two flags, so this hook and the next fire only on
        /// replication or through RefreshHooks.
        /// </summary>
        private void AllowCameraShakeOnViewscreenChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<AllowCameraShakeOnViewscreenChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void AllowCameraShakeOnCrewStationsChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<AllowCameraShakeOnCrewStationsChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Command: Set Viewscreen Camera Position

        [Command(requiresAuthority = false)]
        private void CmdSetViewscreenCameraPosition(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // The cue carries a string here, not an enum or an int.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringValueCue cue))
            {
                // The string is compared case-insensitively with the enum name, so "thirdperson"
                // selects ThirdPerson. Any other string, including "FirstPerson" or "overhead",
                // falls through to FirstPerson.
                if (cue.value.Equals(ViewscreenCameraPosition.ThirdPerson.ToString(), StringComparison.OrdinalIgnoreCase))
                    viewscreenCameraPosition = (int)ViewscreenCameraPosition.ThirdPerson;
                else
                    viewscreenCameraPosition = (int)ViewscreenCameraPosition.FirstPerson;
            }
            else
            {
                Debug.LogError($"[VisualEffectsState] Failed to parse Set Viewscreen Camera Position cue: {data}");
            }
        }

        private void ViewscreenCameraPositionChangedHook(int oldValue, int newValue)
        {
            // The replicated int is cast back to the enum before dispatch.
            Signals.Get<ViewscreenCameraPositionChangedSignal>().Dispatch(spawnedObject.Id, (ViewscreenCameraPosition)newValue);
        }

        #endregion

        #endregion

        #region Handle Requests

        /// <summary>
        /// Only the server writes here; clients return and get the cleared values through
        /// replication. Only the asteroid field and gas cloud are reset, and lighting,
        /// post-processing and camera settings keep their values.
        /// </summary>
        private void OnRequestClearStage()
        {
            if (!isServer) return;

            infiniteAsteroidField = false;
            infiniteGasCloud = false;
        }

        #endregion

        #region Save/Load

        /// <summary>
        /// Builds a snapshot from this instance's current values, on server or client, and passes
        /// it to the callback synchronously. The two camera-shake permission flags are not
        /// included, so a load leaves them as OnStartServer set them.
        /// </summary>
        private void OnSaveVisualEffectsDataRequested(Action<VisualEffectsSaveData> callback)
        {
            VisualEffectsSaveData data = new()
            {
                spaceMotionEffects = spaceMotionEffects,
                infiniteAsteroidField = infiniteAsteroidField,
                infiniteGasCloud = infiniteGasCloud,
                headlight = headlight,
                stageLightIntensity = stageLightIntensity,
                stageLightRotation = stageLightRotation,
                bloom = bloom,
                vignette = vignette,
                lensFlares = lensFlares,
                chromaticAberration = chromaticAberration,
                viewscreenCameraPosition = viewscreenCameraPosition
            };

            callback.Invoke(data);
        }

        /// <summary>
        /// Loading changes state only on the server, and only when options.environment is set;
        /// otherwise nothing is touched. Each saved field then overwrites its SyncVar, and Mirror
        /// replicates the new values so the clients' hooks dispatch them.
        /// </summary>
        private void OnLoadVisualEffectsDataRequested(VisualEffectsSaveData data, LoadSnapshotOptions options)
        {
            if (!isServer) return;
            if (!options.environment) return;

            spaceMotionEffects = data.spaceMotionEffects;
            infiniteAsteroidField = data.infiniteAsteroidField;
            infiniteGasCloud = data.infiniteGasCloud;
            headlight = data.headlight;

            stageLightIntensity = data.stageLightIntensity;
            stageLightRotation = data.stageLightRotation;

            bloom = data.bloom;
            vignette = data.vignette;
            lensFlares = data.lensFlares;
            chromaticAberration = data.chromaticAberration;

            // The saved int is copied without validation, and the hook casts whatever it holds to
            // ViewscreenCameraPosition.
            viewscreenCameraPosition = data.viewscreenCameraPosition;
        }

        #endregion
    }
}
