/*
 * Bridges local save and load command signals to the server. Each listener is a Mirror command, so
 * when a client raises a signal, its JSON string is sent over the network. The server parses it
 * into a cue and raises the matching requested signal. A string that fails to parse is logged as
 * an error and dispatches nothing.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.SaveSystem
{
    public class SaveManagerRelay : NetworkBehaviour
    {
        /// <summary>
        /// The matching removals in OnDestroy keep the shared signals from calling into a destroyed
        /// instance.
        /// </summary>
        void Awake()
        {
            /* INCOMING */
            Signals.Get<SaveSnapshotCommandSignal>().AddListener(CmdSaveSnapshot);
            Signals.Get<LoadSnapshotCommandSignal>().AddListener(CmdLoadSnapshot);
            Signals.Get<LoadLastAutosaveCommandSignal>().AddListener(CmdLoadLastAutosave);
        }
        
        void OnDestroy()
        {
            /* INCOMING */
            Signals.Get<SaveSnapshotCommandSignal>().RemoveListener(CmdSaveSnapshot);
            Signals.Get<LoadSnapshotCommandSignal>().RemoveListener(CmdLoadSnapshot);
            Signals.Get<LoadLastAutosaveCommandSignal>().RemoveListener(CmdLoadLastAutosave);
        }
        
        #region server

        /// <summary>
        /// requiresAuthority = false lets any client call this, not just the object's owner.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSaveSnapshot(string data)
        {
            if (JsonHelper.TryDeserializeObject(data, out SaveSnapshotCue cue))
            {
                Signals.Get<SaveSnapshotRequestedSignal>().Dispatch(cue.name);
            }
            else
            {
                Debug.LogError($"[SaveManagerRelay] Failed to parse Save Snapshot cue: {data}");
            }
        }
        
        [Command(requiresAuthority = false)]
        void CmdLoadSnapshot(string data)
        {
            if (JsonHelper.TryDeserializeObject(data, out LoadSnapshotCue cue))
            {
                // The cue's name and options are passed on unchanged for the server-side handler
                // to interpret.
                Signals.Get<LoadSnapshotRequestedSignal>().Dispatch(cue.name, cue.options);
            }
            else
            {
                Debug.LogError($"[SaveManagerRelay] Failed to parse Load Snapshot cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        void CmdLoadLastAutosave(string data)
        {
            if (JsonHelper.TryDeserializeObject(data, out LoadLastAutosaveCue cue))
            {
                // The parsed cue's fields are unused here, so parsing only decides whether the
                // dispatch happens.
                Signals.Get<LoadLastAutosaveRequestedSignal>().Dispatch();
            }
            else
            {
                Debug.LogError($"[SaveManagerRelay] Failed to parse Load Last Autosave cue: {data}");
            }
        }

        #endregion
    }
}
