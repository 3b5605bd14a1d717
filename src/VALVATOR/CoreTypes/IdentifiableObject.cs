using System;
using deVoid.Utils;
using Mirror;
using UnityEngine;
using VALVATOR.CoreTypes.Messaging;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// A networked object with the id (and guid) that cues, signals and saves address it by.
	/// Setting the id announces the object with CharacterSpawnedSignal on every client.
	/// </summary>
	public partial class IdentifiableObject : NetworkBehaviour
	{
		/// <summary>
		/// -1 means no id yet; OnIdChanged ignores it.
		/// </summary>
		[SerializeField, SyncVar(hook = nameof(OnIdChanged))]
		protected int id = -1;
		[SyncVar]
		private Guid guid;

		public int Id => id;
		public Guid Guid => guid;

		public event Action OnIdSetOnClient;

		protected virtual void Awake()
		{
			// Subscribed in Awake and removed in OnDestroy so a destroyed object gets no refresh
			// calls.
			Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
		}

		protected virtual void OnDestroy()
		{
			Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
		}

		protected void SetId(int value)
		{
			// The weaver's property: stores the id and runs OnIdChanged (on the host too).
			Networkid = value;
		}

		/// <summary>
		/// Sets the field directly; no hook runs for the guid.
		/// </summary>
		protected void SetGuid(Guid value)
		{
			guid = value;
		}

		/// <summary>
		/// Replays OnIdChanged with an unchanged id so late listeners receive
		/// CharacterSpawnedSignal again.
		/// </summary>
		protected virtual void RefreshHooks(int targetObjectId)
		{
			if (id != targetObjectId)
			{
				return;
			}

			OnIdChanged(id, id);
		}

		protected virtual void OnIdChanged(int oldValue, int newValue)
		{
			// An unset id is never announced.
			if (newValue == -1)
			{
				return;
			}

			OnIdSetOnClient?.Invoke();
			Signals.Get<CharacterSpawnedSignal>().Dispatch(newValue, gameObject);
		}
	}
}
