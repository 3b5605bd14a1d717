/*
 * Relays sound-effect requests for one spawned object from local signals to the server, and from
 * there to every client. Start subscribes five command signals to Mirror Command methods, and
 * OnDestroy removes the same five. Each Command ignores any request whose target id differs from
 * this object's Id, parses the JSON cue if the request has one, and calls a ClientRpc. That
 * ClientRpc re-dispatches a played or stopped signal tagged with this object's Id. Every instance
 * subscribes to the same signal types, so the id check is what confines a request to its object.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Audio
{
    public class SoundEffectState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id both filters incoming commands and tags outgoing signals, so it must be assigned
        /// before any signal fires.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;

        private void Start()
        {
            Signals.Get<PlaySoundEffectCommandSignal>().AddListener(CmdPlaySoundEffect);
            Signals.Get<StopSoundEffectCommandSignal>().AddListener(CmdStopSoundEffect);
            Signals.Get<StopAllSoundEffectsCommandSignal>().AddListener(CmdStopAllSoundEffects);
            Signals.Get<StopAllLoopingSoundEffectsCommandSignal>().AddListener(CmdStopAllLoopingSoundEffects);
            Signals.Get<PlayRandomSoundEffectCommandSignal>().AddListener(CmdPlayRandomSoundEffect);
        }

        /// <summary>
        /// Mirrors Start so that later signals no longer invoke methods on a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<PlaySoundEffectCommandSignal>().RemoveListener(CmdPlaySoundEffect);
            Signals.Get<StopSoundEffectCommandSignal>().RemoveListener(CmdStopSoundEffect);
            Signals.Get<StopAllSoundEffectsCommandSignal>().RemoveListener(CmdStopAllSoundEffects);
            Signals.Get<StopAllLoopingSoundEffectsCommandSignal>().RemoveListener(CmdStopAllLoopingSoundEffects);
            Signals.Get<PlayRandomSoundEffectCommandSignal>().RemoveListener(CmdPlayRandomSoundEffect);
        }

        /// <summary>
        /// With requiresAuthority false, any client can send this to the server, not only the
        /// object's owner.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPlaySoundEffect(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject<PlaySoundEffectCue>(data, out var cue))
            {
                // A missing or empty id ends the request silently, and only a parse failure is
                // logged.
                if (!string.IsNullOrEmpty(cue.id))
                {
                    ClientRpcPlaySoundEffect(cue.id);
                }
            }
            else
            {
                Debug.LogError("[SoundEffectState] Failed to parse sound effect message: " + data);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdPlayRandomSoundEffect(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (JsonHelper.TryDeserializeObject<PlayRandomSoundEffectCue>(data, out var cue))
            {
                // Checked first because with zero ids, Random.Range(0, 0) returns 0 and the index
                // would be out of range.
                if (cue.ids.Length == 0) return;
                
                // The integer overload excludes the upper bound, so three ids yield index 0, 1 or
                // 2.
                var id = cue.ids[UnityEngine.Random.Range(0, cue.ids.Length)];
                ClientRpcPlaySoundEffect(id);
            }
            else
            {
                Debug.LogError("[SoundEffectState] Failed to parse random sound effect message: " + data);
            }
        }

        /// <summary>
        /// Runs on every client, and each listener filters by the dispatched object Id.
        /// </summary>
        [ClientRpc]
        private void ClientRpcPlaySoundEffect(string id)
        {
            Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, id);
        }

        [Command(requiresAuthority = false)]
        private void CmdStopSoundEffect(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;

            // Stop reuses the play cue shape and reads only its id.
            if (JsonHelper.TryDeserializeObject<PlaySoundEffectCue>(data, out var cue))
            {
                if (!string.IsNullOrEmpty(cue.id))
                {
                    ClientRpcStopSoundEffect(cue.id);
                }
            }
            else
            {
                Debug.LogError("[SoundEffectState] Failed to parse sound effect message: " + data);
            }
        }

        [ClientRpc]
        private void ClientRpcStopSoundEffect(string id)
        {
            Signals.Get<SoundEffectStoppedSignal>().Dispatch(spawnedObject.Id, id);
        }
        
        /// <summary>
        /// Carries no payload, so only the target id check applies.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdStopAllSoundEffects(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            ClientRpcStopAllSoundEffects();
        }

        [ClientRpc]
        private void ClientRpcStopAllSoundEffects()
        {
            Signals.Get<AllSoundEffectsStoppedSignal>().Dispatch(spawnedObject.Id);
        }

        [Command(requiresAuthority = false)]
        private void CmdStopAllLoopingSoundEffects(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            ClientRpcStopAllLoopingSoundEffects();
        }

        /// <summary>
        /// Uses its own signal so that listeners decide which sounds count as looping.
        /// </summary>
        [ClientRpc]
        private void ClientRpcStopAllLoopingSoundEffects()
        {
            Signals.Get<AllLoopingSoundEffectsStoppedSignal>().Dispatch(spawnedObject.Id);
        }
    }
}
