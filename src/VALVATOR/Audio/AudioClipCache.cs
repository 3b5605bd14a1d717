/*
 * Keeps up to a fixed number of audio clips keyed by path and evicts the least recently used one.
 * A dictionary maps each path to its node in a linked list ordered most-recent-first, so lookup
 * and reordering take constant time. TryGet moves a hit to the front. Add ignores paths already
 * present; when full, it removes the tail entry from both structures and destroys its clip before
 * inserting at the front.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.Audio
{
    public class AudioClipCache
    {
        private readonly int _maxSize;
        private readonly LinkedList<CacheItem> _lruList = new();
        private readonly Dictionary<string, LinkedListNode<CacheItem>> _cacheMap = new();

        public AudioClipCache(int maxSize)
        {
            _maxSize = maxSize;
        }

        /// <summary>
        /// Try to retrieve an AudioClip from the cache.
        /// </summary>
        public bool TryGet(string path, out AudioClip clip)
        {
            if (_cacheMap.TryGetValue(path, out var node))
            {
                // Moving the node to the front marks it most recently used, so the list tail is
                // always the next eviction candidate.
                _lruList.Remove(node);
                _lruList.AddFirst(node);
                clip = node.Value.Clip;
                return true;
            }

            clip = null;
            return false;
        }

        /// <summary>
        /// Add an AudioClip to the cache, evicting the least recently used item if over capacity.
        /// </summary>
        public void Add(string path, AudioClip clip)
        {
            // A duplicate path is ignored, so the clip passed in is not stored and the cached one
            // stays.
            if (_cacheMap.ContainsKey(path)) return;

            if (_cacheMap.Count >= _maxSize)
            {
                var lru = _lruList.Last;
                _lruList.RemoveLast();
                _cacheMap.Remove(lru.Value.Path);

                // The cache owns the clips it stores, so eviction destroys the evicted clip's
                // Unity object.
                UnityEngine.Object.Destroy(lru.Value.Clip);
            }

            var newNode = new LinkedListNode<CacheItem>(new CacheItem { Path = path, Clip = clip });
            _lruList.AddFirst(newNode);
            _cacheMap[path] = newNode;
        }

        private class CacheItem
        {
            public string Path;
            public AudioClip Clip;
        }
    }
}
