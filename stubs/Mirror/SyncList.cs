// Stand-in for Mirror.SyncList<T> (Mirror): a list that raises its change callbacks (OnAdd, OnInsert, OnSet, OnRemove, OnClear) in this process.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public partial class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        /// <summary>
        /// Changes are kept only in this list and nothing is recorded or sent, unlike Mirror, which
        /// queues each change for clients.
        /// </summary>
        private readonly List<T> _objects = new List<T>();
        private readonly IEqualityComparer<T> _comparer = EqualityComparer<T>.Default;

        // Public fields, as in Mirror: the code subscribes with += and also invokes them.
        public Action<int> OnAdd;
        public Action<int> OnInsert;
        public Action<int, T> OnSet;
        public Action<int, T> OnRemove;
        // Raised before the list is emptied, so the items can still be read.
        public Action OnClear;

        public int Count => _objects.Count;
        /// <summary>
        /// Fixed at false here. Mirror makes a client's copy without write access read-only, and
        /// changing it throws.
        /// </summary>
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _objects[index];
            set
            {
                if (_comparer.Equals(_objects[index], value))
                {
                    return;
                }
                T oldItem = _objects[index];
                _objects[index] = value;
                OnSet?.Invoke(index, oldItem);
            }
        }

        public void Add(T item)
        {
            _objects.Add(item);
            OnAdd?.Invoke(_objects.Count - 1);
        }

        public void Insert(int index, T item)
        {
            _objects.Insert(index, item);
            OnInsert?.Invoke(index);
        }

        public void RemoveAt(int index)
        {
            T oldItem = _objects[index];
            _objects.RemoveAt(index);
            OnRemove?.Invoke(index, oldItem);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            OnClear?.Invoke();
            _objects.Clear();
        }

        public int IndexOf(T item) => _objects.FindIndex(x => _comparer.Equals(x, item));
        public bool Contains(T item) => IndexOf(item) >= 0;
        public void CopyTo(T[] array, int arrayIndex) => _objects.CopyTo(array, arrayIndex);

        public List<T>.Enumerator GetEnumerator() => _objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _objects.GetEnumerator();
    }
}
