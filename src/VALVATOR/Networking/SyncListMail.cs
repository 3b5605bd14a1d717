/*
 * Mirrors a networked list of MailMessage values and turns every list change seen on a client into
 * one OnMailListChanged event carrying the whole list. The public methods change the synced list,
 * and the list's callbacks then run the private handlers, which raise the event. Handlers are
 * attached in OnStartClient and detached in OnStopClient, so the event fires only on clients in
 * that window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using Mirror;
using UnityEngine;
using ZLinq;

namespace VALVATOR.Networking
{
    public class SyncListMail : NetworkBehaviour
    {
        public readonly SyncList<MailMessage> MailList = new();
        [SerializeField] private string id;
        /// <summary>
        /// ToList builds a new list on each read, so a listener gets a snapshot that later list
        /// changes do not alter.
        /// </summary>
        public List<MailMessage> Contents => MailList.AsValueEnumerable().ToList();

        public event Action<List<MailMessage>> OnMailListChanged;

        /// <summary>
        /// Subscribes to the SyncListMail callbacks and invokes all methods attached to the SyncList_OnAdd event for the existing items
        /// </summary>
        public override void OnStartClient()
        {
            // Subscribing must come before the replay loop below, since the loop invokes OnAdd
            // without a null check; with 3 stored items, listeners get three events, each with all
            // 3.
            MailList.OnAdd += OnItemAdded;
            MailList.OnInsert += OnItemInserted;
            MailList.OnSet += OnItemChanged;
            MailList.OnRemove += OnItemRemoved;
            MailList.OnClear += OnListCleared;

            // Invoke all methods attached to the SyncList_OnAdd event
            for (int i = 0; i < MailList.Count; i++)
                MailList.OnAdd.Invoke(i);
        }

        /// <summary>
        /// Detaches the same handlers, so a stopped client raises no further OnMailListChanged
        /// events.
        /// </summary>
        public override void OnStopClient()
        {
            MailList.OnAdd -= OnItemAdded;
            MailList.OnInsert -= OnItemInserted;
            MailList.OnSet -= OnItemChanged;
            MailList.OnRemove -= OnItemRemoved;
            MailList.OnClear -= OnListCleared;
        }

        /// <summary>
        /// Invokes all methods attached to the SyncListMail callback events, SyncList_OnSet
        /// </summary>
        public void RefreshAllItems()
        {
            // Passes each current item as the old value, so every item produces one full-list
            // event; 3 items give 3 events.
            for (int i = 0; i < MailList.Count; i++)
                MailList.OnSet?.Invoke(i, MailList[i]);
        }

        public void Add(MailMessage item) => MailList.Add(item);
        public void Insert(int index, MailMessage item) => MailList.Insert(index, item);
        public void Set(int index, MailMessage item) => MailList[index] = item;

        public void Remove(int index) => MailList.RemoveAt(index);

        public void RemoveId(int messageId)
        {
            // Walks backwards so a removal does not shift entries not yet checked; every match is
            // removed, and no match leaves the list unchanged.
            for (int i = MailList.Count - 1; i >= 0; i--)
            {
                if (MailList[i].MessageId == messageId)
                {
                    Remove(i);
                }
            }
        }

        public bool TrySetEncryptedById(int messageId, bool encrypted)
        {
            // Only the first entry with the id is updated; false means no entry matched.
            for (int i = 0; i < MailList.Count; i++)
            {
                if (MailList[i].MessageId == messageId)
                {
                    // Writing the result back through the indexer is what records the change in
                    // the synced list.
                    MailList[i] = MailList[i].WithEncrypted(encrypted);
                    return true;
                }
            }

            return false;
        }

        public void Clear() => MailList.Clear();

        /// <summary>
        /// Each handler ignores its index and old value and sends a fresh snapshot.
        /// </summary>
        private void OnItemAdded(int index) => OnMailListChanged?.Invoke(Contents);
        private void OnItemInserted(int index) => OnMailListChanged?.Invoke(Contents);
        private void OnItemChanged(int index, MailMessage oldValue) => OnMailListChanged?.Invoke(Contents);
        private void OnItemRemoved(int index, MailMessage oldValue) => OnMailListChanged?.Invoke(Contents);

        private void OnListCleared()
        {
            // A clear is reported as a new empty list.
            List<MailMessage> list = new List<MailMessage>();
            OnMailListChanged?.Invoke(list);
        }
    }
}
