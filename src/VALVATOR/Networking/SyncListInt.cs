using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Networking
{
	/// <summary>
	/// Container for int variables, serving as a needed wrapper to list and possibly work with SyncVar.
	/// Compatible with pooling.
	/// </summary>
	public class SyncListInt: NetworkBehaviour
	{
		public readonly SyncList<int> IntList = new();

		[SerializeField] private string id;

		/// <summary>
		/// Every access builds a new copy, so changing it leaves IntList untouched.
		/// </summary>
		public List<int> Contents => IntList.AsValueEnumerable().ToList();

		/// <summary>
		/// Handlers below are empty, so the hooks and replay show effects only through other
		/// subscribers of the public IntList.
		/// </summary>
		public override void OnStartClient()
		{
			IntList.OnAdd += OnItemAdded;
			IntList.OnInsert += OnItemInserted;
			IntList.OnSet += OnItemChanged;
			IntList.OnRemove += OnItemRemoved;
			IntList.OnClear += OnListCleared;

			// Existing elements are announced through OnAdd in index order. The delegate is
			// non-null after the line above.
			for (var i = 0; i < IntList.Count; i++)
				IntList.OnAdd.Invoke(i);
		}

		public override void OnStopClient()
		{
			IntList.OnAdd -= OnItemAdded;
			IntList.OnInsert -= OnItemInserted;
			IntList.OnSet -= OnItemChanged;
			IntList.OnRemove -= OnItemRemoved;
			IntList.OnClear -= OnListCleared;
		}

		/// <summary>
		/// Event is sent both when a client registers as well as when
		/// any piece changes that the client was not informed regarding.
		/// </summary>
		public void RefreshAllItems()
		{
			// oldValue is passed as the current value, so subscribers cannot tell a refresh from a
			// change to an identical value, e.g. 7 to 7.
			for (var i = 0; i < IntList.Count; i++)
				IntList.OnSet?.Invoke(i, IntList[i]);
		}

		/// <summary>
		/// Add an item to the list on the server. Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="item"> The item to be inserted. </param>
		public void Add(int item)
		{
			IntList.Add(item);
		}

		/// <summary>
		/// Insert an item in the list on the server. Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="index"> place to put the item. </param>
		/// <param name="item"> The item to be inserted. </param>
		public void Insert(int index, int item)
		{
			// Valid indices run from 0 to Count. Insert(Count, x) appends.
			IntList.Insert(index, item);
		}

		/// <summary>
		/// Set an item in the list on the server.Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="index"> index to place the item. </param>
		/// <param name="item"> the item to be placed in the list. </param>
		public void Set(int index, int item)
		{
			// No bounds check here, unlike Remove, so the index must be below Count.
			IntList[index] = item;
		}

		/// <summary>
		/// Remove an item from the list on the server.Only works when called in the server.
		/// It will reflect in the clients.
		/// </summary>
		/// <param name="index"> index of the item to remove. </param>
		public void Remove(int index)
		{
			// Out-of-range indices are dropped without error, e.g. Remove(-1) or Remove(Count).
			if (index >= 0 && index < IntList.Count)
				IntList.RemoveAt(index);
		}

		/// <summary>
		/// Clear the list for all clients.
		/// </summary>
		public void Clear()
		{
			IntList.Clear();
		}

		#region Private internal functions.

		/// <summary>
		/// Called by the SyncList when an item is added to
		/// the list.
		/// </summary>
		/// <param name="index"> index of the item that was inserted </param>
		void OnItemAdded(int index)
		{
		}

		/// <summary>
		/// Called by the SyncList when an item is inserted into
		/// the list.
		/// </summary>
		/// <param name="index"> index of the item that was inserted </param>
		void OnItemInserted(int index)
		{
		}

		/// <summary>
		/// Called by the SyncList when an item is changed in
		/// the list.
		/// </summary>
		/// <param name="index"> index of the item that was changed </param>
		/// <param name="oldValue"> value of the item that was replaced </param>
		void OnItemChanged(int index, int oldValue)
		{
		}

		/// <summary>
		/// Called by the SyncList when the an item is removed
		/// from the list.
		/// </summary>
		/// <param name="index"> index of the item that was removed </param>
		// Note that the item has already been removed from the list.
		void OnItemRemoved(int index, int oldValue)
		{
		}

		/// <summary>
		/// Called by the SyncList when the list is cleared.
		/// </summary>
		void OnListCleared()
		{
		}

		#endregion Private internal functions.
	}
}
