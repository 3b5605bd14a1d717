/*
 * Holds an NPC's synced look on the server and turns each change into local events and signals on
 * clients. The server writes the synced fields from an appearance config or from JSON cues that
 * arrive through signals. Each field's hook then dispatches a per-character signal or invokes a
 * public Action. Every instance hears every signal, so each handler first compares the target id
 * with spawnedObject.Id. RefreshHooks replays the current values without any change arriving over
 * the network.
 */
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using System;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.NPCs
{
    public partial class NpcAppearanceState : NetworkBehaviour
    {
        /// <summary>
        /// JSON shape read by CmdSetSensorSprite. Either field may be empty, and an empty field is
        /// skipped.
        /// </summary>
        [Serializable]
        public class SetCharacterSensorSpriteCue
        {
            public string path;
            public string color;
        }

        [SerializeField]
        private SpawnedObject spawnedObject;
        public Action<string, string> OnModelSetOnClient; // returns model, exhaustStyle
        /// <summary>
        /// Setting this on the server syncs it, and ModelChangedHook then forwards it with the
        /// current exhaustStyle.
        /// </summary>
        [SyncVar(hook = nameof(ModelChangedHook))]
        [SerializeField]
        [ReadOnly]
        private string model = "";

        [SyncVar(hook = nameof(SensorSpriteChangedHook))]
        [SerializeField]
        [ReadOnly]
        private Sprite sensorSprite;
        public Sprite SensorSprite => sensorSprite;

        [SyncVar(hook = nameof(SensorSpriteColorChangedHook))]
        [SerializeField]
        [ReadOnly]
        private string sensorSpriteColor = "";
        public string SensorSpriteColor => sensorSpriteColor;

        [SyncVar(hook = nameof(ExhaustStyleChangedHook))]
        [SerializeField]
        [ReadOnly]
        private string exhaustStyle = "";

        [SyncVar(hook = nameof(ShowNameTagChangedHook))]
        [SerializeField]
        [ReadOnly]
        private bool showNameTag = false;
        public bool ShowNameTag => showNameTag;

        [SyncVar(hook = nameof(IgnoreIdentificationOnNameTagChangedHook))]
        [SerializeField]
        [ReadOnly]
        private bool ignoreIdentificationOnNameTag = false;
        public bool IgnoreIdentificationOnNameTag => ignoreIdentificationOnNameTag;

        /// <summary>
        /// The listeners added here must match the ones OnDestroy removes. If they don't, a
        /// destroyed instance stays subscribed to the global signals.
        /// </summary>
        private void Awake()
        {
            // Subscribe to incoming cue signal
            Signals.Get<CharacterSetSensorSpriteCommandSignal>().AddListener(CmdSetSensorSprite);
            Signals.Get<CharacterSetSensorSpriteColorCommandSignal>().AddListener(CmdSetSensorSpriteColor);
            Signals.Get<CharacterSetNameTagVisibilityCommandSignal>().AddListener(CmdSetCharacterNameTagVisibility);
            Signals.Get<CharacterSizeChangedSignal>().AddListener(SizeChangedHook);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        private void OnDestroy()
        {
            // Unsubscribe from incoming cue signal
            Signals.Get<CharacterSetSensorSpriteCommandSignal>().RemoveListener(CmdSetSensorSprite);
            Signals.Get<CharacterSetSensorSpriteColorCommandSignal>().RemoveListener(CmdSetSensorSpriteColor);
            Signals.Get<CharacterSetNameTagVisibilityCommandSignal>().RemoveListener(CmdSetCharacterNameTagVisibility);
            Signals.Get<CharacterSizeChangedSignal>().RemoveListener(SizeChangedHook);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        /// <summary>
        /// Calls each hook with the current value as both old and new, so listeners get the state
        /// again for this character only. Exhaust style has no replay of its own and travels with
        /// the model.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            ModelChangedHook(model, model);
            SensorSpriteChangedHook(sensorSprite, sensorSprite);
            SensorSpriteColorChangedHook(sensorSpriteColor, sensorSpriteColor);
            ShowNameTagChangedHook(showNameTag, showNameTag);
            IgnoreIdentificationOnNameTagChangedHook(ignoreIdentificationOnNameTag, ignoreIdentificationOnNameTag);
        }

        [Server]
        public virtual void Initialize(AppearanceConfig appearance)
        {
            // Returns with a warning when no server is running. The synced fields are written only
            // on the server.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::Initialize(VALVATOR.Config.AppearanceConfig)' called when server was not active");
                return;
            }

            // Exhaust style is set before the model because ModelChangedHook reads the
            // exhaustStyle field when it fires.
            SetExhaustStyle(appearance.exhaustStyle);

            SetModel(appearance.model);

            SetSensorSprite(appearance.sensorSprite);

            SetSensorSpriteColor(appearance.sensorSpriteColor);

            // A missing config value becomes false.
            SetShowNameTag(appearance.ShowNameTag.GetValueOrDefault());

            SetIgnoreIdentificationOnNameTag(appearance.IgnoreIdentificationOnNameTag.GetValueOrDefault());

            // Sounds are appended to the synced lists without clearing them, so a second call adds
            // to the entries already there.
            foreach (string sound in appearance.initialDeathSounds)
            {
                initialDeathSoundList.Add(sound);
            }

            foreach (string sound in appearance.finalDeathSounds)
            {
                finalDeathSoundList.Add(sound);
            }
        }

        [Server]
        void SetModel(string newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::SetModel(System.String)' called when server was not active");
                return;
            }

            model = newValue;
        }

        private void ModelChangedHook(string oldValue, string newValue)
        {
            OnModelSetOnClient?.Invoke(newValue, exhaustStyle);
        }

        [Server]
        void SetSensorSprite(string relativePath)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::SetSensorSprite(System.String)' called when server was not active");
                return;
            }

            // The sprite is not assigned here. Listeners of RequestSensorSpriteSignal get the path
            // and OnSensorSpriteReceived, which stores the sprite they supply.
            Signals.Get<RequestSensorSpriteSignal>().Dispatch(relativePath, OnSensorSpriteReceived);
        }

        /// <summary>
        /// Runs as a signal listener. Without authority required, any client may send it.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetSensorSprite(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Path and colour are applied independently. For example, {"path":"","color":"00FF00"}
            // leaves the sprite alone and sets the colour to "#00FF00".
            if (JsonHelper.TryDeserializeObject(data, out SetCharacterSensorSpriteCue cue))
            {
                if (!string.IsNullOrEmpty(cue.path))
                {
                    SetSensorSprite(cue.path);
                }

                if (!string.IsNullOrEmpty(cue.color))
                {
                    SetSensorSpriteColor(cue.color);
                }
            }
            else
            {
                // Bad JSON is only logged, and nothing changes.
                Debug.LogError($"[CharacterState] Failed to parse Set Character Sensor Sprite cue: {data}");
            }
        }

        [Server]
        void OnSensorSpriteReceived(Sprite sprite)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::OnSensorSpriteReceived(UnityEngine.Sprite)' called when server was not active");
                return;
            }

            // Writing the synced field sends the sprite to clients and triggers
            // SensorSpriteChangedHook there.
            sensorSprite = sprite;
        }

        void SensorSpriteChangedHook(Sprite oldValue, Sprite newValue)
        {
            // The field is assigned again because RefreshHooks calls this hook directly.
            sensorSprite = newValue;

            // A null sprite or texture is still announced through the signal, but
            // OnSpriteChangedEvent is skipped and no texture settings are touched.
            if (sensorSprite == null || sensorSprite.texture == null)
            {
                Signals.Get<CharacterSensorSpriteChangedSignal>().Dispatch(spawnedObject.Id, newValue);
                return;
            }

            Texture2D texture = sensorSprite.texture;
            texture.filterMode = FilterMode.Bilinear;
            // A strongly negative mip bias makes Unity sample the sharpest mip levels. Clamp stops
            // edge pixels from wrapping around.
            texture.mipMapBias = -16f;
            texture.anisoLevel = 1;
            texture.wrapMode = TextureWrapMode.Clamp;

            Signals.Get<CharacterSensorSpriteChangedSignal>().Dispatch(spawnedObject.Id, newValue);
            OnSpriteChangedEvent?.Invoke(newValue);
        }

        [Server]
        void SetSensorSpriteColor(string newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::SetSensorSpriteColor(System.String)' called when server was not active");
                return;
            }

            // Normalises to a leading '#', so "FF8800" becomes "#FF8800" and "#FF8800" stays as it
            // is.
            if (!newValue.StartsWith("#"))
            {
                newValue = "#" + newValue;
            }

            sensorSpriteColor = newValue;
        }

        [Command(requiresAuthority = false)]
        void CmdSetSensorSpriteColor(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Expects a JSON object with a string value. An empty value is ignored.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringValueCue cue))
            {
                if (!string.IsNullOrEmpty(cue.value)) SetSensorSpriteColor(cue.value);
            }
            else
            {
                Debug.LogError($"[CharacterState] Failed to parse Set Character Sensor Sprite Color cue: {data}");
            }
        }

        void SensorSpriteColorChangedHook(string oldValue, string newValue)
        {
            // Only the colour string is sent. Listeners pair it with the sprite by the character
            // id.
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetExhaustStyle(string newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::SetExhaustStyle(System.String)' called when server was not active");
                return;
            }

            // Clients see this value only through the model hook's second argument.
            exhaustStyle = newValue;
        }

        void ExhaustStyleChangedHook(string oldValue, string newValue)
        {
        }

        /// <summary>
        /// Forwards the size to OnSizeChanged on this instance only. Size is not stored or synced
        /// here.
        /// </summary>
        void SizeChangedHook(int targetObjectId, float newValue)
        {
            if (spawnedObject.Id != targetObjectId) return;
            OnSizeChanged?.Invoke(newValue);
        }

        /// <summary>
        /// Filled by Initialize on the server. Clients read them through the public properties.
        /// </summary>
        [HeaderAttribute("Death Effect")]
        [SerializeField] SyncListString initialDeathSoundList;
        [SerializeField] SyncListString finalDeathSoundList;

        public SyncListString InitialDeathSoundList => initialDeathSoundList;
        public SyncListString FinalDeathSoundList => finalDeathSoundList;

        public Action<float> OnSizeChanged;

        /// <summary>
        /// A server method, not a network Command. It broadcasts the RPC to every client.
        /// </summary>
        [Server]
        public void CmdOnMovedByFlightDirector()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::CmdOnMovedByFlightDirector()' called when server was not active");
                return;
            }

            RpcOnMovedByFlightDirector();
        }

        public Action OnMovedByFlightDirectorEvent;

        /// <summary>
        /// Runs on each client, where OnMovedByFlightDirectorEvent fires.
        /// </summary>
        [ClientRpc]
        void RpcOnMovedByFlightDirector()
        {
            OnMovedByFlightDirectorEvent?.Invoke();
        }

        public Action<Sprite> OnSpriteChangedEvent;

        [Server]
        void SetShowNameTag(bool newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::SetShowNameTag(System.Boolean)' called when server was not active");
                return;
            }

            showNameTag = newValue;
        }

        [Command(requiresAuthority = false)]
        void CmdSetCharacterNameTagVisibility(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // The decoded bool is applied as given, so false hides the tag.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeBoolValueCue cue))
            {
                SetShowNameTag(cue.value);
            }
            else
            {
                Debug.LogError($"[NpcAppearanceState] Failed to parse Set Character Name Tag Visibility cue: {data}");
            }
        }

        /// <summary>
        /// Clients learn whether to show this character's name tag through this signal.
        /// </summary>
        void ShowNameTagChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterShowNameTagChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Server]
        void SetIgnoreIdentificationOnNameTag(bool newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcAppearanceState::SetIgnoreIdentificationOnNameTag(System.Boolean)' called when server was not active");
                return;
            }

            ignoreIdentificationOnNameTag = newValue;
        }

        /// <summary>
        /// Dispatched together with the character id, like the other appearance signals.
        /// </summary>
        void IgnoreIdentificationOnNameTagChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterIgnoreIdentificationOnNameTagChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
    }
}
