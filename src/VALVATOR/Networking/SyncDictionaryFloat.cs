using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace VALVATOR.Networking
{
	/// <summary>
	/// Container for float variables, serving as a SyncVar-compatible container for Dictionary.
	/// If using it in an dynamically instantiated object it is NOT compatible with pooling.
	/// </summary>
	public class SyncDictionaryFloat: NetworkBehaviour
	{
		[SerializeField] private string id;
		[ShowInInspector] readonly SyncDictionary<string, float> _floatDictionary = new();

		public System.Action<string, float> OnItemAddedAction;
		public System.Action<string, float> OnItemChangedAction;
		public System.Action<string, float> OnItemRemovedAction;
		public System.Action OnDictionaryClearedAction;

		/// <summary>
		/// Only clients attach these hooks, so a server that is not also a client raises no Action
		/// field.
		/// </summary>
		public override void OnStartClient()
		{
			_floatDictionary.OnAdd += OnItemAdded;
			_floatDictionary.OnSet += OnItemChanged;
			_floatDictionary.OnRemove += OnItemRemoved;
			_floatDictionary.OnClear += OnDictionaryCleared;

			// Replays entries present at spawn as additions. OnAdd cannot be null after the line
			// above, and other OnAdd subscribers also receive the replay.
			foreach (var key in _floatDictionary.Keys)
				_floatDictionary.OnAdd.Invoke(key);
		}

		public override void OnStopClient()
		{
			_floatDictionary.OnAdd -= OnItemAdded;
			_floatDictionary.OnSet -= OnItemChanged;
			_floatDictionary.OnRemove -= OnItemRemoved;
			_floatDictionary.OnClear -= OnDictionaryCleared;
		}

		/// <summary>
		/// Event is sent both when a client registers as well as when
		/// any piece changes that the client was not informed regarding.
		/// </summary>
		public void RefreshAllItems()
		{
			// Every entry goes to OnItemChangedAction with its current value, and nothing fires
			// when the dictionary is empty.
			foreach (var item in _floatDictionary)
				OnItemChangedAction?.Invoke(item.Key, item.Value);
		}

		/// <summary>
		/// Set the dictionary item value in the server.
		/// It will reflect in the clients, and the code will be triggered if you set or register the
		/// OnItemChangedAction.
		/// </summary>
		/// <param name="key"> Key/name/id of the item to be inserted. </param>
		/// <param name="value"> Value of the item. </param>
		public void Set(string key, float value)
		{
			// Creates or overwrites the entry, whereas Add throws if the key already exists.
			_floatDictionary[key] = value;
		}

		public bool TryGet(string key, out float result)
		{
			if (_floatDictionary.TryGetValue(key, out var foundValue))
			{
				result = foundValue;
				return true;
			}

			// A missing key reads as 0, which looks like a stored 0, so rely on the return value.
			result = default;
			return false;
		}

		/// <summary>
		/// Add an item to the dictionary in the server. Only works when called in the server.
		/// It will reflect in the clients, and the code will be triggered if you add or register the OnItemAddedAction.
		/// </summary>
		/// <param name="key"> Key/name/id of the item to be inserted. </param>
		/// <param name="value"> Value of the item. </param>
		public void Add(string key, float value)
		{
			_floatDictionary.Add(key, value);
		}

		/// <summary>
		/// Remove an item from the dictionary in the server.Only works when called in the server.
		/// It will reflect in the clients, and the code will be triggered if you remove or register the
		/// OnItemRemoveAction.
		/// </summary>
		public void Remove(string key)
		{
			// Removing an absent key does nothing, and the result is ignored.
			_floatDictionary.Remove(key);
		}

		/// <summary>
		/// Clear the dictionary for all clients.
		/// </summary>
		public void Clear()
		{
			_floatDictionary.Clear();
		}

		public bool ContainsKey(string key) => _floatDictionary.ContainsKey(key);
		public IEnumerable<string> Keys => _floatDictionary.Keys;
		public int Count => _floatDictionary.Count;

		#region Private internal functions.

		/// <summary>
		/// Called by the SyncDictionary when an item is added to
		/// the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was inserted </param>
		void OnItemAdded(string key)
		{
			OnItemAddedAction?.Invoke(key, _floatDictionary[key]);
		}

		/// <summary>
		/// Called by the SyncDictionary when an item is changed in
		/// the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was changed </param>
		void OnItemChanged(string key, float oldValue)
		{
			// The previous value is discarded, and only the current one is passed on.
			OnItemChangedAction?.Invoke(key, _floatDictionary[key]);
		}

		/// <summary>
		/// Called by the SyncDictionary when the an item is removed
		/// from the dictionary.
		/// </summary>
		/// <param name="key"> key of the item that was removed </param>
		void OnItemRemoved(string key, float oldValue)
		{
			// The key has already left the dictionary, hence the value from the callback argument.
			OnItemRemovedAction?.Invoke(key, oldValue);
		}

		/// <summary>
		/// Called by the SyncDictionary when the dictionary is cleared.
		/// </summary>
		void OnDictionaryCleared()
		{
			foreach (var item in _floatDictionary)
				Debug.Log($"Element cleared {item.Key} {item.Value}");

			// Passes no entries, so listeners must keep their own copy to know what was cleared.
			OnDictionaryClearedAction?.Invoke();
		}

		#endregion Private internal functions.

		[ContextMenu("Print Contents")]
		void PrintContents()
		{
			foreach (var item in _floatDictionary)
				Debug.Log($"Element {item.Key} {item.Value}");
		}
	}
}
