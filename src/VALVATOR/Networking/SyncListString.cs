/*
 * Mirrors a networked list of strings, with the same write methods and callback wiring as the mail
 * list but with empty handlers. The replay in OnStartClient and RefreshAllItems therefore do work
 * only for other code subscribed to the list's callbacks, and Contents gives a snapshot copy.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Networking
{
    public class SyncListString : NetworkBehaviour
    {
        public readonly SyncList<string> StringList = new();
        [SerializeField] private string id;
        /// <summary>
        /// Builds a new list on each read, so callers cannot change the synced list through it.
        /// </summary>
        public List<string> Contents => StringList.AsValueEnumerable().ToList();

        /// <summary>
        /// Subscribes to the SyncListString callbacks and invokes all methods attached to the SyncList_OnAdd event for the existing items
        /// </summary>
        public override void OnStartClient()
        {
            // Handlers must be attached before the replay below, which invokes OnAdd without a
            // null check.
            StringList.OnAdd += OnItemAdded;
            StringList.OnInsert += OnItemInserted;
            StringList.OnSet += OnItemChanged;
            StringList.OnRemove += OnItemRemoved;
            StringList.OnClear += OnListCleared;

            // Invoke all methods attached to the SyncList_OnAdd event
            for (int i = 0; i < StringList.Count; i++)
                StringList.OnAdd.Invoke(i);
        }

        public override void OnStopClient()
        {
            StringList.OnAdd -= OnItemAdded;
            StringList.OnInsert -= OnItemInserted;
            StringList.OnSet -= OnItemChanged;
            StringList.OnRemove -= OnItemRemoved;
            StringList.OnClear -= OnListCleared;
        }

        /// <summary>
        /// Invokes all methods attached to the SyncListString callback events, SyncList_OnSet
        /// </summary>
        public void RefreshAllItems()
        {
            // The current value is passed as the old value, giving one OnSet call per item.
            for (int i = 0; i < StringList.Count; i++)
                StringList.OnSet?.Invoke(i, StringList[i]);
        }

        public void Add(string item) => StringList.Add(item);
        public void Insert(int index, string item) => StringList.Insert(index, item);
        public void Set(int index, string item) => StringList[index] = item;
        public void Remove(int index) => StringList.RemoveAt(index);
        public void Clear() => StringList.Clear();
        /// <summary>
        /// These handlers do nothing; they exist so the callbacks have a subscriber while the
        /// client runs.
        /// </summary>
        private void OnItemAdded(int index) {}
        private void OnItemInserted(int index) {}
        private void OnItemChanged(int index, string oldValue) {}
        private void OnItemRemoved(int index, string oldValue) {}
        private void OnListCleared() {}
    }
}
