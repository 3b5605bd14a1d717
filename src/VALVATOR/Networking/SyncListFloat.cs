using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Networking
{
	/// <summary>
	/// Compatible with pooling.
	/// </summary>
	public class SyncListFloat: NetworkBehaviour
	{
		public readonly SyncList<float> FloatList = new();

		[SerializeField] private string id;

		/// <summary>
		/// Each read allocates a new copy, so edits to it never reach the synced list.
		/// </summary>
		public List<float> Contents => FloatList.AsValueEnumerable().ToList();

		public override void OnStartClient()
		{
			FloatList.OnAdd += OnItemAdded;
			FloatList.OnInsert += OnItemInserted;
			FloatList.OnSet += OnItemChanged;
			FloatList.OnRemove += OnItemRemoved;
			FloatList.OnClear += OnListCleared;

			// Replays existing elements in index order as additions. OnAdd is non-null after the
			// subscriptions, and other subscribers to the public list's OnAdd also run.
			for (var i = 0; i < FloatList.Count; i++)
				FloatList.OnAdd.Invoke(i);
		}

		public override void OnStopClient()
		{
			FloatList.OnAdd -= OnItemAdded;
			FloatList.OnInsert -= OnItemInserted;
			FloatList.OnSet -= OnItemChanged;
			FloatList.OnRemove -= OnItemRemoved;
			FloatList.OnClear -= OnListCleared;
		}

		/// <summary>
		/// Event is sent both when a client registers as well as when
		/// any piece changes that the client was not informed regarding.
		/// </summary>
		public void RefreshAllItems()
		{
			// Passes the current value as oldValue, so the change log shows e.g. from 2.5 to 2.5.
			for (var i = 0; i < FloatList.Count; i++)
				FloatList.OnSet?.Invoke(i, FloatList[i]);
		}

		/// <summary>
		/// Add an item to the list on the server. Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="item"> The item to be inserted. </param>
		public void Add(float item)
		{
			FloatList.Add(item);
		}

		/// <summary>
		/// Insert an item in the list on the server. Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="index"> place to put the item. </param>
		/// <param name="item"> The item to be inserted. </param>
		public void Insert(int index, float item)
		{
			// index may range from 0 to Count inclusive, and Insert(Count, x) behaves like Add.
			FloatList.Insert(index, item);
		}

		/// <summary>
		/// Set an item in the list on the server.Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="index"> index to place the item. </param>
		/// <param name="item"> the item to be placed in the list. </param>
		public void Set(int index, float item)
		{
			// Unlike Remove, an index outside 0..Count-1 is not checked here.
			FloatList[index] = item;
		}

		/// <summary>
		/// Remove an item from the list on the server.Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="index"> index of the item to remove. </param>
		public void Remove(int index)
		{
			// An out-of-range index is ignored silently. With 3 items, Remove(3) does nothing.
			if (index >= 0 && index < FloatList.Count)
				FloatList.RemoveAt(index);
		}

		/// <summary>
		/// Clear the list for all clients.
		/// </summary>
		public void Clear()
		{
			FloatList.Clear();
		}

		#region Private internal functions.

		/// <summary>
		/// Called by the SyncList when an item is added to
		/// the list.
		/// </summary>
		/// <param name="index"> index of the item that was inserted </param>
		void OnItemAdded(int index)
		{
			// For an Add, index is the last position in the list.
			Debug.Log($"Element added at index {index} {FloatList[index]}");
		}

		/// <summary>
		/// Called by the SyncList when an item is inserted into
		/// the list.
		/// </summary>
		/// <param name="index"> index of the item that was inserted </param>
		void OnItemInserted(int index)
		{
			Debug.Log($"Element inserted at index {index} {FloatList[index]}");
		}

		/// <summary>
		/// Called by the SyncList when an item is changed in
		/// the list.
		/// </summary>
		/// <param name="index"> index of the item that was changed </param>
		/// <param name="oldValue"> value of the item that was replaced </param>
		void OnItemChanged(int index, float oldValue)
		{
			Debug.Log($"Element changed at index {index} from {oldValue} to {FloatList[index]}");
		}

		/// <summary>
		/// Called by the SyncList when the an item is removed
		/// from the list.
		/// </summary>
		/// <param name="index"> index of the item that was removed </param>
		// Note that the item has already been removed from the list.
		void OnItemRemoved(int index, float oldValue)
		{
			// The index may already hold the next element, so only oldValue identifies the removed
			// item.
			Debug.Log($"Element removed at index {index} {oldValue}");
		}

		/// <summary>
		/// Called by the SyncList when the list is cleared.
		/// </summary>
		void OnListCleared()
		{
			// Logs whatever the list still holds when the callback runs.
			foreach (var item in FloatList)
				Debug.Log($"Element cleared {item}");
		}

		#endregion Private internal functions.
	}
}
