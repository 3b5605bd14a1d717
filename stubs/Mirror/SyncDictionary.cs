// Stand-in for Mirror.SyncDictionary<TKey, TValue> (Mirror): a dictionary that raises its change callbacks (OnAdd, OnSet, OnRemove, OnClear) in this process.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public partial class SyncDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Changes are kept only in this dictionary and nothing is recorded or sent, unlike Mirror,
        /// which queues each change for serialization to clients.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _objects = new Dictionary<TKey, TValue>();

        // Public fields, as in Mirror: the code subscribes with += and also invokes them.
        public Action<TKey> OnAdd;
        public Action<TKey, TValue> OnSet;
        public Action<TKey, TValue> OnRemove;
        // Raised before the dictionary is emptied, so the items can still be read.
        public Action OnClear;

        public int Count => _objects.Count;
        /// <summary>
        /// Fixed at false in this stub. In Mirror, a client's copy that it may not write is
        /// read-only, and changing it throws.
        /// </summary>
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys => _objects.Keys;
        public ICollection<TValue> Values => _objects.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => _objects.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => _objects.Values;

        // Setting an existing key raises OnSet(key, oldValue); a new key raises OnAdd(key).
        public TValue this[TKey key]
        {
            get => _objects[key];
            set
            {
                if (_objects.TryGetValue(key, out TValue oldValue))
                {
                    _objects[key] = value;
                    OnSet?.Invoke(key, oldValue);
                }
                else
                {
                    _objects[key] = value;
                    OnAdd?.Invoke(key);
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            _objects.Add(key, value);
            OnAdd?.Invoke(key);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (_objects.TryGetValue(key, out TValue oldValue) && _objects.Remove(key))
            {
                OnRemove?.Invoke(key, oldValue);
                return true;
            }
            return false;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            if (_objects.TryGetValue(item.Key, out TValue value) && EqualityComparer<TValue>.Default.Equals(value, item.Value))
            {
                return Remove(item.Key);
            }
            return false;
        }

        public void Clear()
        {
            OnClear?.Invoke();
            _objects.Clear();
        }

        public bool ContainsKey(TKey key) => _objects.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _objects.TryGetValue(key, out value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_objects).Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)_objects).CopyTo(array, arrayIndex);

        public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _objects.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _objects.GetEnumerator();
    }
}
