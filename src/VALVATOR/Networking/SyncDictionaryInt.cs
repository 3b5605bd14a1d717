using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace VALVATOR.Networking
{
	/// <summary>
	/// Container for int variables, serving as a SyncVar-compatible container for Dictionary.
	/// If using it in an dynamically instantiated object it is NOT compatible with pooling.
	/// </summary>
	public class SyncDictionaryInt: NetworkBehaviour
	{
		[ShowInInspector] readonly SyncDictionary<string, int> _intDictionary = new();
		[SerializeField] private string id;

		public System.Action<string, int> OnItemAddedAction;
		public System.Action<string, int> OnItemChangedAction;
		public System.Action<string, int> OnItemRemovedAction;
		public System.Action OnDictionaryClearedAction;

		/// <summary>
		/// Hooks exist only on clients, so a server that is not also a client never raises the
		/// Action fields.
		/// </summary>
		public override void OnStartClient()
		{
			_intDictionary.OnAdd += OnItemAdded;
			_intDictionary.OnSet += OnItemChanged;
			_intDictionary.OnRemove += OnItemRemoved;
			_intDictionary.OnClear += OnDictionaryCleared;

			// Existing entries are announced through OnAdd as if just added. The delegate is
			// non-null because of the subscription above, and all OnAdd subscribers run.
			foreach (var key in _intDictionary.Keys)
				_intDictionary.OnAdd.Invoke(key);
		}

		public override void OnStopClient()
		{
			_intDictionary.OnAdd -= OnItemAdded;
			_intDictionary.OnSet -= OnItemChanged;
			_intDictionary.OnRemove -= OnItemRemoved;
			_intDictionary.OnClear -= OnDictionaryCleared;
		}

		/// <summary>
		/// Event is sent both when a client registers as well as when
		/// any piece changes that the client was not informed regarding.
		/// </summary>
		public void RefreshAllItems()
		{
			// Sends each entry through OnItemChangedAction, never the added action, and an empty
			// dictionary sends nothing.
			foreach (var item in _intDictionary)
				OnItemChangedAction?.Invoke(item.Key, item.Value);
		}

		/// <summary>
		/// Set the dictionary item value in the server.
		/// It will reflect in the clients, and the code will be triggered if you set or register the
		/// OnItemChangedAction.
		/// </summary>
		/// <param name="key"> Key/name/id of the item to be changed. </param>
		/// <param name="value"> Value of the item. </param>
		public void Set(string key, int value)
		{
			// Inserts or replaces the entry, whereas Add throws for a key already present.
			_intDictionary[key] = value;
		}

		public bool TryGet(string key, out int result)
		{
			if (_intDictionary.TryGetValue(key, out var foundValue))
			{
				result = foundValue;
				return true;
			}

			// A missing key gives 0, the same as a stored 0, so the return value is the only
			// signal.
			result = default;
			return false;
		}

		/// <summary>
		/// Add an item to the dictionary in the server. Only works when called in the server.
		/// It will reflect in the clients, and the code will be triggered if you add or register the OnItemAddedAction.
		/// </summary>
		/// <param name="key"> Key/name/id of the item to be inserted. </param>
		/// <param name="value"> Value of the item. </param>
		public void Add(string key, int value)
		{
			_intDictionary.Add(key, value);
		}

		/// <summary>
		/// Remove an item from the dictionary in the server.Only works when called in the server.
		/// It will reflect in the clients, and the code will be triggered if you remove or register the
		/// OnItemRemoveAction.
		/// </summary>
		public void Remove(string key)
		{
			// An absent key is ignored, and the removal result is thrown away.
			_intDictionary.Remove(key);
		}

		/// <summary>
		/// Clear the dictionary for all clients.
		/// </summary>
		public void Clear()
		{
			_intDictionary.Clear();
		}

		public bool ContainsKey(string key) => _intDictionary.ContainsKey(key);
		public IEnumerable<string> Keys => _intDictionary.Keys;
		public int Count => _intDictionary.Count;

		#region Private internal functions.

		/// <summary>
		/// Called by the SyncDictionary when an item is added to
		/// the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was inserted </param>
		void OnItemAdded(string key)
		{
			OnItemAddedAction?.Invoke(key, _intDictionary[key]);
		}

		/// <summary>
		/// Called by the SyncDictionary when an item is changed in
		/// the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was changed </param>
		void OnItemChanged(string key, int oldValue)
		{
			// oldValue is not forwarded, so listeners see only the stored value.
			OnItemChangedAction?.Invoke(key, _intDictionary[key]);
		}

		/// <summary>
		/// Called by the SyncDictionary when the an item is removed
		/// from the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was removed </param>
		void OnItemRemoved(string key, int oldValue)
		{
			// The dictionary no longer holds the key, so the value comes from oldValue.
			OnItemRemovedAction?.Invoke(key, oldValue);
		}

		/// <summary>
		/// Called by the SyncDictionary when the dictionary is cleared.
		/// </summary>
		void OnDictionaryCleared()
		{
			foreach (var item in _intDictionary)
				Debug.Log($"Element cleared {item.Key} {item.Value}");

			// The action has no arguments, so listeners that need the cleared keys must record
			// them beforehand.
			OnDictionaryClearedAction?.Invoke();
		}

		#endregion Private internal functions.

		[ContextMenu("Print Contents")]
		void PrintContents()
		{
			foreach (var item in _intDictionary)
				Debug.Log($"Element {item.Key} {item.Value}");
		}
	}
}
