/*
 * Networked per-ship relay for viewscreen overlays. Local command signals invoke Mirror commands
 * that run on the server; the server ignores any whose target id is not spawnedObject's, parses
 * the JSON overlay cue and broadcasts it through a ClientRpc. On each client the RPCs dispatch the
 * overlay-changed or overlay-stopped signal tagged with this ship's id for the overlay controller
 * to pick up.
 */
using System;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.UI.Viewscreen
{
    /// <summary>
    ///     Network state for rendering viewscreen text.
    ///     Place this on each ship prefab - each ship can set its own text.
    /// </summary>
    public class ViewscreenTextState : NetworkBehaviour
    {
        [Serializable]
        public class SetViewscreenTextCue
        {
            public string[] text;
            public string style;
            public bool hideWhenDone = true;
        }

        [Serializable]
        public class SetViewscreenOverlayCue
        {
            public string[] text;
            public bool typing;
            public bool hideWhenDone;
            public string backgroundType = "Color";
            public string videoId = "";
            public string imagePath = "";
            public string backgroundColor = "#000000";
            public float backgroundOpacity = 0.5f;
            public string foregroundType = "None";
            public string horizontalAlignment = "Center";
            public string verticalAlignment = "Middle";
            public string textColor = "#FFFFFF";
            public string soundEffectId = "";
        }

        /// <summary>
        /// Carries the target ship id and the parsed cue.
        /// </summary>
        public class ViewscreenOverlayChangedSignal : ASignal<int, SetViewscreenOverlayCue>
        {
        }

        /// <summary>
        /// Its Id both filters incoming commands and tags the signals dispatched to clients.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;

        /// <summary>
        /// Every ship instance subscribes, so each command reaches all ships and the id check picks
        /// the target.
        /// </summary>
        private void Start()
        {
            Signals.Get<SetViewscreenOverlayCommandSignal>().AddListener(CmdSetViewscreenOverlay);
            Signals.Get<StopViewscreenOverlayCommandSignal>().AddListener(CmdStopViewscreenOverlay);
        }

        private void OnDestroy()
        {
            Signals.Get<SetViewscreenOverlayCommandSignal>().RemoveListener(CmdSetViewscreenOverlay);
            Signals.Get<StopViewscreenOverlayCommandSignal>().RemoveListener(CmdStopViewscreenOverlay);
        }
        
        /// <summary>
        /// requiresAuthority = false lets any client send this, not just the object's owner.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetViewscreenOverlay(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject(
                    data,
                    out SetViewscreenOverlayCue cue))
            {
                ClientRpcSetViewscreenOverlay(cue);
                return;
            }

            // On a parse failure the raw data is logged and nothing is broadcast.
            Debug.LogError("[ViewscreenTextState] Failed to parse Viewscreen Overlay cue: " + data);
        }

        [Command(requiresAuthority = false)]
        private void CmdStopViewscreenOverlay(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return; 

            ClientRpcStopViewscreenOverlay();
        }

        /// <summary>
        /// Runs on every client; the cue object is serialized by Mirror for transport.
        /// </summary>
        [ClientRpc]
        private void ClientRpcSetViewscreenOverlay(
            SetViewscreenOverlayCue cue)
        {
            Signals.Get<ViewscreenOverlayChangedSignal>().Dispatch(spawnedObject.Id, cue);
        }

        [ClientRpc]
        private void ClientRpcStopViewscreenOverlay()
        {
            Signals.Get<ViewscreenOverlayStoppedSignal>().Dispatch(spawnedObject.Id);
        }
    }
}
