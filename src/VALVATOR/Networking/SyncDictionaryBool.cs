using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace VALVATOR.Networking
{
	/// <summary>
	/// Container for boolean variables, serving as a SyncVar-compatible container for Dictionary.
	/// If using it in an dynamically instantiated object it is NOT compatible with pooling.
	/// </summary>
	public class SyncDictionaryBool: NetworkBehaviour
	{
		[SerializeField] private string id;
		[ShowInInspector] readonly SyncDictionary<string, bool> _boolDictionary = new();

		public System.Action<string, bool> OnItemAddedAction;
		public System.Action<string, bool> OnItemChangedAction;
		public System.Action<string, bool> OnItemRemovedAction;
		public System.Action OnDictionaryClearedAction;

		/// <summary>
		/// Hooks are attached only here, so on a server that is not also a client none of the
		/// Action fields fire.
		/// </summary>
		public override void OnStartClient()
		{
			_boolDictionary.OnAdd += OnItemAdded;
			_boolDictionary.OnSet += OnItemChanged;
			_boolDictionary.OnRemove += OnItemRemoved;
			_boolDictionary.OnClear += OnDictionaryCleared;

			// Entries present at spawn are reported as additions. OnAdd is non-null because
			// OnItemAdded was just attached, and any other OnAdd subscribers are called as well.
			foreach (var key in _boolDictionary.Keys)
				_boolDictionary.OnAdd.Invoke(key);
		}

		public override void OnStopClient()
		{
			_boolDictionary.OnAdd -= OnItemAdded;
			_boolDictionary.OnSet -= OnItemChanged;
			_boolDictionary.OnRemove -= OnItemRemoved;
			_boolDictionary.OnClear -= OnDictionaryCleared;
		}

		/// <summary>
		/// Event is sent both when a client registers as well as when
		/// any piece changes that the client was not informed regarding.
		/// </summary>
		public void RefreshAllItems()
		{
			// Raises OnItemChangedAction, not the added action, for every entry. An empty
			// dictionary raises nothing.
			foreach (var item in _boolDictionary)
				OnItemChangedAction?.Invoke(item.Key, item.Value);
		}

		/// <summary>
		/// Set the dictionary item value in the server.
		/// It will reflect in the clients, and the code will be triggered if you set or register the
		/// OnItemChangedAction.
		/// </summary>
		/// <param name="key"> Key/name/id of the item to be inserted. </param>
		/// <param name="value"> Value of the item. </param>
		public void Set(string key, bool value)
		{
			// The indexer adds a missing key or overwrites an existing one, whereas Add throws on
			// an existing key.
			_boolDictionary[key] = value;
		}

		public bool TryGet(string key, out bool result)
		{
			if (_boolDictionary.TryGetValue(key, out var foundValue))
			{
				result = foundValue;
				return true;
			}

			// A missing key yields false, the same as a stored false, so check the return value.
			result = default;
			return false;
		}

		/// <summary>
		/// Add an item to the dictionary in the server. Only works when called in the server.
		/// It will reflect in the clients, and the code will be triggered if you add or register the OnItemAddedAction.
		/// </summary>
		/// <param name="key"> Key/name/id of the item to be inserted. </param>
		/// <param name="value"> Value of the item. </param>
		public void Add(string key, bool value)
		{
			_boolDictionary.Add(key, value);
		}

		/// <summary>
		/// Remove an item from the dictionary in the server.Only works when called in the server.
		/// It will reflect in the clients, and the code will be triggered if you remove or register the
		/// OnItemRemoveAction.
		/// </summary>
		public void Remove(string key)
		{
			// A missing key is a no-op, and the bool result is discarded.
			_boolDictionary.Remove(key);
		}

		/// <summary>
		/// Clear the dictionary for all clients.
		/// </summary>
		public void Clear()
		{
			_boolDictionary.Clear();
		}

		public bool ContainsKey(string key) => _boolDictionary.ContainsKey(key);
		public IEnumerable<string> Keys => _boolDictionary.Keys;
		public int Count => _boolDictionary.Count;

		#region Private internal functions.

		/// <summary>
		/// Called by the SyncDictionary when an item is added to
		/// the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was inserted </param>
		void OnItemAdded(string key)
		{
			OnItemAddedAction?.Invoke(key, _boolDictionary[key]);
		}

		/// <summary>
		/// Called by the SyncDictionary when an item is changed in
		/// the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was changed </param>
		void OnItemChanged(string key, bool oldValue)
		{
			// oldValue is dropped, so listeners get only the value now stored.
			OnItemChangedAction?.Invoke(key, _boolDictionary[key]);
		}

		/// <summary>
		/// Called by the SyncDictionary when the an item is removed
		/// from the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was removed </param>
		void OnItemRemoved(string key, bool oldValue)
		{
			// The entry is already gone, so the removed value comes from the callback argument.
			OnItemRemovedAction?.Invoke(key, oldValue);
		}

		/// <summary>
		/// Called by the SyncDictionary when the dictionary is cleared.
		/// </summary>
		void OnDictionaryCleared()
		{
			foreach (var item in _boolDictionary)
				Debug.Log($"Element cleared {item.Key} {item.Value}");

			// Carries no keys, so listeners that need the cleared entries must track them
			// themselves.
			OnDictionaryClearedAction?.Invoke();
		}

		#endregion Private internal functions.

		[ContextMenu("Print Contents")]
		void PrintContents()
		{
			foreach (var item in _boolDictionary)
				Debug.Log($"Element {item.Key} {item.Value}");
		}
	}
}
