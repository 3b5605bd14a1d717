/*
 * Keeps a networked list of flight director notes and a JSON-encoded list of spawn tray ids for
 * one object, and republishes every change as a local signal tagged with that object's id. Global
 * command signals are routed to Mirror commands that any client may call. Each instance drops
 * requests whose target id differs from its spawnedObject's Id. Handlers are subscribed in Awake
 * and removed in OnDestroy. A refresh signal replays the current state to listeners.
 */
using System;
using System.Collections.Generic;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using ExtensionMethods;
using deVoid.Utils;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using ZLinq;
using Template.Scripts.Utilities;

namespace VALVATOR.Ship.FlightDirector
{
	public partial class FlightDirectorState : NetworkBehaviour
	{
		[SerializeField]
		private IdentifiableObject spawnedObject;
		[SerializeField]
		private SyncListString noteList;
		/// <summary>
		/// Holds the ids as one serialized string, so a change of the list reaches clients as a
		/// single string update that the hook parses back.
		/// </summary>
		[SyncVar(hook = nameof(SpawnTrayChangedHook))]
		[SerializeField, ReadOnly] private string spawnTrayIds;
		
        
		private void Awake()
		{
			this.noteList.StringList.OnAdd += this.NotesChangedHook;
			this.noteList.StringList.OnClear += this.NotesClearedHook;
			
            Signals.Get<AddFlightDirectorNoteCommandSignal>().AddListener(this.CmdAddFlightDirectorNote);
            Signals.Get<ClearFlightDirectorNotesCommandSignal>().AddListener(this.CmdClearFlightDirectorNotes);
			Signals.Get<SetSpawnTrayCommandSignal>().AddListener(this.CmdSetSpawnTray);
			
			Signals.Get<RefreshHookSignal>().AddListener(this.RefreshHooks);
		}

		private void OnDestroy()
		{
			this.noteList.StringList.OnAdd -= this.NotesChangedHook;
			this.noteList.StringList.OnClear -= this.NotesClearedHook;
			
            Signals.Get<AddFlightDirectorNoteCommandSignal>().RemoveListener(this.CmdAddFlightDirectorNote);
            Signals.Get<ClearFlightDirectorNotesCommandSignal>().RemoveListener(this.CmdClearFlightDirectorNotes);
            Signals.Get<SetSpawnTrayCommandSignal>().RemoveListener(this.CmdSetSpawnTray);
            
            Signals.Get<RefreshHookSignal>().RemoveListener(this.RefreshHooks);
		}

		/// <summary>
		/// Replays the current notes and spawn tray to listeners without changing the synced data,
		/// for example after a listener subscribes late.
		/// </summary>
		private void RefreshHooks(int targetObjectId)
		{
			if (spawnedObject.Id != targetObjectId)
			{
				return;
			}

			noteList.RefreshAllItems();
			// Passing the same value twice still dispatches, because the hook only reads the new
			// value.
			SpawnTrayChangedHook(spawnTrayIds, spawnTrayIds);
			
			if (NetworkServer.active)
			{
				// NotesChangedHook does not read its index, so 0 only satisfies the signature.
				NotesChangedHook(0);
			}
		}

		/// <summary>
		/// Signals are global, so every instance receives each request and the id check picks the
		/// one target.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdAddFlightDirectorNote(int targetObjectId, string data)
		{
			if (this.spawnedObject.Id != targetObjectId)
			{
				return;
			}

			if (string.IsNullOrEmpty(data))
			{
				return;
			}
			
			// Parse failures are logged, while a cue with an empty value is dropped silently.
			if (JsonHelper.TryDeserializeObject<MultipurposeStringValueCue>(data, out MultipurposeStringValueCue cue))
			{
				if (!string.IsNullOrEmpty(cue.value))
				{
					noteList.Add(cue.value);
				}
			}
			else
			{
				Debug.LogError("[FlightDirectorState] Failed to parse Add Flight Director Note cue: " + data);
			}
		}
		
		private void NotesChangedHook(int index)
		{
			// Copies the list so listeners get a snapshot of all notes rather than the synced
			// collection itself.
			List<string> notes = noteList.StringList.AsValueEnumerable().ToList();
			
			Signals.Get<FlightDirectorNotesChangedSignal>().Dispatch(spawnedObject.Id, notes);
		}

		[Command(requiresAuthority = false)]
		private void CmdClearFlightDirectorNotes(int targetObjectId)
		{
			if (this.spawnedObject.Id != targetObjectId)
			{
				return;
			}

			noteList.Clear();
		}

		private void NotesClearedHook()
		{
			List<string> notes = new List<string>();
			
			Signals.Get<FlightDirectorNotesChangedSignal>().Dispatch(spawnedObject.Id, notes);
		}

		#region Spawn Tray Object Ids
		
		[Command(requiresAuthority = false)]
		private void CmdSetSpawnTray(int targetObjectId, string data)
		{
			if (this.spawnedObject.Id != targetObjectId)
			{
				return;
			}
			
			if (JsonHelper.TryDeserializeObject<SetSpawnTrayCue>(data, out SetSpawnTrayCue cue))
			{
				if (cue.ids == null)
				{
					return;
				}
				
				var oldList = spawnTrayIds;
				// An empty ids list serializes to a non-empty string such as "[]", so it reaches
				// the hook and clears the tray.
				NetworkspawnTrayIds = JsonHelper.SerializeObject(cue.ids);
				
				// Changes won't fire on the host if this doesn't happen.
				if (oldList == spawnTrayIds)
				{
					SpawnTrayChangedHook(oldList, spawnTrayIds);
				}
			}
			else
			{
				Debug.LogError("[FlightDirectorState] Failed to parse Set Spawn Tray cue: " + data);
			}
		}
		
		private void SpawnTrayChangedHook(string oldValue, string newValue)
		{
			List<string> spawnTrayList = new List<string>();
			
			// A null or empty value, as before any tray is set, yields an empty list rather than a
			// parse failure.
			if (!string.IsNullOrEmpty(newValue))
			{
				spawnTrayList = JsonHelper.DeserializeObject<List<string>>(newValue);
			}

			Signals.Get<SpawnTrayChangedSignal>().Dispatch(spawnedObject.Id, spawnTrayList);
		}

		[Serializable]
		public class SetSpawnTrayCue
		{
			public List<string> ids;
		}

		#endregion
	}
}
