/*
 * Keeps two replicated string sets per character, labels and enemies, which the server edits and
 * clients mirror. On clients, OnStartClient hooks the SyncList change callbacks. Each callback
 * copies the change into a plain List mirror and dispatches a changed signal carrying
 * spawnedObject.Id. It also replays existing entries and routes the global command signals into
 * server commands. Commands parse a JSON cue, ignore it unless its target Id matches this object,
 * and add through AddLabel or AddEnemy, which skip duplicates. Initialize fills both sets on the
 * server, and OnStopClient removes every subscription made at start.
 */
using System;
using System.Collections.Generic;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.NPCs
{
	/// <summary>
	/// Handles the hostility state of a character.<br/>
	/// An example of where this comes into play is when you're performing a combat mission to destroy something, then other
	/// combatant Npcs will be either allies or not interested enough to be hostile to the player.
	/// </summary>
	public class NpcAffiliationState : NetworkBehaviour, INpc
	{
		/// <summary>
		/// Server-owned and replicated to clients; every add in this class goes through AddLabel,
		/// so entries stay unique.
		/// </summary>
		[ShowInInspector] [Space(10)]
		private readonly SyncList<string> _labels = new();
		[ShowInInspector]
		private readonly SyncList<string> _enemies = new();

		[SerializeField] private IdentifiableObject spawnedObject;
		/// <summary>
		/// Client-side mirrors, changed only by the SyncList callbacks. Each callback repeats the
		/// same index operation, so each mirror keeps the synced list's order.
		/// </summary>
		private readonly List<string> _labelsList = new();
		private readonly List<string> _enemiesList = new();

		/// <summary>
		/// Returns the live mirror instance, the same one sent with the changed signals, so holders
		/// see every later change.
		/// </summary>
		public List<string> Labels => _labelsList;
		public List<string> Enemies => _enemiesList;

		/// <summary>
		/// Handlers must be attached before the replay loops below, or the replayed OnAdd calls
		/// would reach no handler.
		/// </summary>
		public override void OnStartClient()
		{
			_labels.OnAdd += OnLabelItemAdded;
			_labels.OnInsert += OnLabelItemInserted;
			_labels.OnSet += OnLabelItemChanged;
			_labels.OnRemove += OnLabelItemRemoved;
			_labels.OnClear += OnLabelListCleared;

			_enemies.OnAdd += OnEnemyItemAdded;
			_enemies.OnInsert += OnEnemyItemInserted;
			_enemies.OnSet += OnEnemyItemChanged;
			_enemies.OnRemove += OnEnemyItemRemoved;
			_enemies.OnClear += OnEnemyListCleared;

			// Invokes OnAdd for each entry already present so the mirrors and listeners catch up.
			// For example, a synced ["Pirate","Boss"] yields two appends and two signal
			// dispatches.
			for (var i = 0; i < _labels.Count; i++)
				_labels.OnAdd(i);

			for (var i = 0; i < _enemies.Count; i++)
				_enemies.OnAdd(i);

			// Every instance listens to the same global signals, so each command reaches all of
			// them; the Id check in each command filters them. With requiresAuthority false, any
			// client may send.
			Signals.Get<CharacterSetLabelsCommandSignal>().AddListener(CmdSetLabels);
			Signals.Get<CharacterAddLabelCommandSignal>().AddListener(CmdAddLabel);
			Signals.Get<CharacterRemoveLabelCommandSignal>().AddListener(CmdRemoveLabel);
			Signals.Get<CharacterSetEnemiesCommandSignal>().AddListener(CmdSetEnemies);
			Signals.Get<CharacterAddEnemyCommandSignal>().AddListener(CmdAddEnemy);
			Signals.Get<CharacterRemoveEnemyCommandSignal>().AddListener(CmdRemoveEnemy);
		}

		public override void OnStopClient()
		{
			_labels.OnAdd -= OnLabelItemAdded;
			_labels.OnInsert -= OnLabelItemInserted;
			_labels.OnSet -= OnLabelItemChanged;
			_labels.OnRemove -= OnLabelItemRemoved;
			_labels.OnClear -= OnLabelListCleared;

			_enemies.OnAdd -= OnEnemyItemAdded;
			_enemies.OnInsert -= OnEnemyItemInserted;
			_enemies.OnSet -= OnEnemyItemChanged;
			_enemies.OnRemove -= OnEnemyItemRemoved;
			_enemies.OnClear -= OnEnemyListCleared;

			Signals.Get<CharacterSetLabelsCommandSignal>().RemoveListener(CmdSetLabels);
			Signals.Get<CharacterAddLabelCommandSignal>().RemoveListener(CmdAddLabel);
			Signals.Get<CharacterRemoveLabelCommandSignal>().RemoveListener(CmdRemoveLabel);
			Signals.Get<CharacterSetEnemiesCommandSignal>().RemoveListener(CmdSetEnemies);
			Signals.Get<CharacterAddEnemyCommandSignal>().RemoveListener(CmdAddEnemy);
			Signals.Get<CharacterRemoveEnemyCommandSignal>().RemoveListener(CmdRemoveEnemy);
		}

		/// <summary>
		/// Checks the replicated list, not the mirror. Gives the object's Id on a match, otherwise
		/// -1 and false.
		/// </summary>
		public bool TryGetIdIfHasLabel(string label, out int id)
		{
			if (_labels.Contains(label))
			{
				id = spawnedObject.Id;
				return true;
			}

			id = -1;
			return false;
		}

		/// <summary>
		/// Exact, case-sensitive match on the enemy string "PlayerShip".
		/// </summary>
		public bool IsHostileTowardPlayerShip()
			=> _enemies.Contains("PlayerShip");

		/// <summary>
		/// Duplicates are dropped, and the name and id are appended after the given labels. For
		/// example, labels ["Pirate"] with name "Pirate" and id "7" give ["Pirate","7"]. Enemies
		/// are replaced the same way.
		/// </summary>
		[Server]
		internal void Initialize(List<string> labels, List<string> enemies, string characterName, string characterId)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning($"[Server] function '{nameof(Initialize)}' called when server was not active");
				return;
			}

			_labels.Clear();
			foreach (var label in labels)
				AddLabel(label);

			AddLabel(characterName);
			AddLabel(characterId);

			_enemies.Clear();
			foreach (var enemy in enemies)
				AddEnemy(enemy);
		}

		// Server Implementation
		#region Server Logic

		#region Command

		[Command(requiresAuthority = false)]
		private void CmdSetLabels(int targetObjectId, string data)
		{
			// Drops commands meant for other characters, since every instance received the signal.
			if (spawnedObject.Id != targetObjectId)
				return;

			if (!JsonHelper.TryDeserializeObject(data, out SetLabelsCue cue))
			{
				Debug.LogError("[NpcAffiliationState] Failed to parse Set Character Labels cue: " + data);
				return;
			}

			// A missing or empty array leaves the labels untouched, so this command cannot clear
			// every label.
			if (cue.labels is null || cue.labels.Length == 0)
				return;

			// Clients see OnClear and then one OnAdd per label, so listeners get a signal for each
			// intermediate state.
			_labels.Clear();
			foreach (var label in cue.labels)
				AddLabel(label);
		}

		[Command(requiresAuthority = false)]
		private void CmdAddLabel(int targetObjectId, string data)
		{
			if (spawnedObject.Id != targetObjectId)
				return;

			if (!JsonHelper.TryDeserializeObject(data, out AddOrRemoveLabelCue cue))
			{
				Debug.LogError("[NpcAffiliationState] Failed to parse Add Character Label cue: " + data);
				return;
			}

			AddLabel(cue.label);
		}

		[Server]
		private void AddLabel(string label)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning($"[Server] function '{nameof(AddLabel)}' called when server was not active");
				return;
			}

			// Re-adding an existing label is a no-op: nothing replicates and no signal fires.
			if (_labels.Contains(label))
				return;

			_labels.Add(label);
		}

		[Command(requiresAuthority = false)]
		private void CmdRemoveLabel(int targetObjectId, string data)
		{
			if (spawnedObject.Id != targetObjectId)
				return;

			if (!JsonHelper.TryDeserializeObject(data, out AddOrRemoveLabelCue cue))
			{
				Debug.LogError("[NpcAffiliationState] Failed to parse Remove Character Label cue: " + data);
				return;
			}

			RemoveLabel(cue.label);
		}

		[Server]
		private void RemoveLabel(string label)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning($"[Server] function '{nameof(RemoveLabel)}' called when server was not active");
				return;
			}

			// Removing a label that is not present changes nothing.
			_labels.Remove(label);
		}

		#endregion

		#region Callback: Label

		/// <summary>
		/// Appending matches the synced list only because the mirror already holds every earlier
		/// index.
		/// </summary>
		private void OnLabelItemAdded(int index)
		{
			_labelsList.Add(_labels[index]);
			Signals.Get<CharacterLabelsChangedSignal>().Dispatch(spawnedObject.Id, _labelsList);
		}

		private void OnLabelItemInserted(int index)
		{
			// Inserting at the same index keeps the mirror aligned with the synced list.
			_labelsList.Insert(index, _labels[index]);
			Signals.Get<CharacterLabelsChangedSignal>().Dispatch(spawnedObject.Id, _labelsList);
		}

		private void OnLabelItemChanged(int index, string oldValue)
		{
			// Replaces the entry in place. The old value is not needed because the new one is read
			// from the synced list.
			_labelsList[index] = _labels[index];
			Signals.Get<CharacterLabelsChangedSignal>().Dispatch(spawnedObject.Id, _labelsList);
		}

		private void OnLabelItemRemoved(int index, string oldValue)
		{
			// Removes by the same index, relying on both lists sharing one order.
			_labelsList.RemoveAt(index);
			Signals.Get<CharacterLabelsChangedSignal>().Dispatch(spawnedObject.Id, _labelsList);
		}

		private void OnLabelListCleared()
		{
			_labelsList.Clear();
			Signals.Get<CharacterLabelsChangedSignal>().Dispatch(spawnedObject.Id, _labelsList);
		}

		#endregion

		#region Command: Enemy

		[Command(requiresAuthority = false)]
		private void CmdSetEnemies(int targetObjectId, string data)
		{
			if (spawnedObject.Id != targetObjectId)
				return;

			// Reuses SetLabelsCue, so the JSON key is "labels" even for enemies, as in
			// {"labels":["PlayerShip"]}.
			if (!JsonHelper.TryDeserializeObject(data, out SetLabelsCue cue))
			{
				Debug.LogError("[NpcAffiliationState] Failed to parse Set Character Enemy cue: " + data);
				return;
			}

			// As with labels, an empty or missing array leaves the enemies unchanged.
			if (cue.labels is null || cue.labels.Length == 0)
				return;

			_enemies.Clear();
			foreach (var label in cue.labels)
				AddEnemy(label);
		}

		[Command(requiresAuthority = false)]
		private void CmdAddEnemy(int targetObjectId, string data)
		{
			if (spawnedObject.Id != targetObjectId)
				return;

			// Expects the single-entry shape, for example {"label":"PlayerShip"}.
			if (!JsonHelper.TryDeserializeObject(data, out AddOrRemoveLabelCue cue))
			{
				Debug.LogError("[NpcAffiliationState] Failed to parse Add Character Enemy cue: " + data);
				return;
			}

			AddEnemy(cue.label);
		}

		[Server]
		private void AddEnemy(string enemy)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning($"[Server] function '{nameof(AddEnemy)}' called when server was not active");
				return;
			}

			// Keeps enemies unique; a repeat add neither replicates nor signals.
			if (_enemies.Contains(enemy))
				return;

			_enemies.Add(enemy);
		}

		[Command(requiresAuthority = false)]
		private void CmdRemoveEnemy(int targetObjectId, string data)
		{
			if (spawnedObject.Id != targetObjectId)
				return;

			if (!JsonHelper.TryDeserializeObject(data, out AddOrRemoveLabelCue cue))
			{
				Debug.LogError("[NpcAffiliationState] Failed to parse Remove Character Enemy cue: " + data);
				return;
			}

			RemoveEnemy(cue.label);
		}

		[Server]
		private void RemoveEnemy(string enemy)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning($"[Server] function '{nameof(RemoveEnemy)}' called when server was not active");
				return;
			}

			// Removing an absent enemy does nothing.
			_enemies.Remove(enemy);
		}

		#endregion

		#region Callback: Enemy

		private void OnEnemyItemAdded(int index)
		{
			// Mirrors OnLabelItemAdded for the enemy set, dispatching the enemies-changed signal
			// instead.
			_enemiesList.Add(_enemies[index]);
			Signals.Get<CharacterEnemiesChangedSignal>().Dispatch(spawnedObject.Id, _enemiesList);
		}

		private void OnEnemyItemInserted(int index)
		{
			_enemiesList.Insert(index, _enemies[index]);
			Signals.Get<CharacterEnemiesChangedSignal>().Dispatch(spawnedObject.Id, _enemiesList);
		}

		private void OnEnemyItemChanged(int index, string oldValue)
		{
			_enemiesList[index] = _enemies[index];
			Signals.Get<CharacterEnemiesChangedSignal>().Dispatch(spawnedObject.Id, _enemiesList);
		}

		private void OnEnemyItemRemoved(int index, string oldValue)
		{
			_enemiesList.RemoveAt(index);
			Signals.Get<CharacterEnemiesChangedSignal>().Dispatch(spawnedObject.Id, _enemiesList);
		}

		private void OnEnemyListCleared()
		{
			// Empties the mirror before signalling, so listeners receive an empty list.
			_enemiesList.Clear();
			Signals.Get<CharacterEnemiesChangedSignal>().Dispatch(spawnedObject.Id, _enemiesList);
		}

		#endregion

		#endregion

		/// <summary>
		/// JSON shape for both set commands; the field name is the JSON key that JsonHelper reads.
		/// </summary>
		[Serializable]
		public class SetLabelsCue
		{
			public string[] labels;
		}

		[Serializable]
		public class AddOrRemoveLabelCue
		{
			public string label;
		}
	}
}
