using System;
using System.Collections.Generic;

namespace VelteDor.Client.Core
{
    /// <summary>
    /// Fixed-capacity cache that drops the least recently used entry when full. Every evicted or
    /// cleared value is passed to the eviction callback, so owned resources can be released.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        readonly int _capacity;
        readonly Action<TValue> _onEvict;
        readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _map;
        readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new LinkedList<KeyValuePair<TKey, TValue>>();

        public LruCache(int capacity, Action<TValue> onEvict)
        {
            _capacity = Math.Max(1, capacity);
            _onEvict = onEvict;
            _map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(_capacity);
        }

        public int Count => _map.Count;

        /// <summary>A hit moves the entry to the most recently used end.</summary>
        public bool TryGet(TKey key, out TValue value)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Replacing a key evicts its old value (when it is a different object); adding past
        /// capacity evicts the least recently used entry.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                _map.Remove(key);
                if (!EqualityComparer<TValue>.Default.Equals(existing.Value.Value, value))
                    _onEvict?.Invoke(existing.Value.Value);
            }

            var node = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
            _map[key] = node;

            while (_map.Count > _capacity)
            {
                var last = _order.Last;
                _order.RemoveLast();
                _map.Remove(last.Value.Key);
                _onEvict?.Invoke(last.Value.Value);
            }
        }

        public bool ContainsKey(TKey key) => _map.ContainsKey(key);

        /// <summary>Empties the cache, passing every value to the eviction callback.</summary>
        public void Clear()
        {
            foreach (var pair in _order)
                _onEvict?.Invoke(pair.Value);
            _order.Clear();
            _map.Clear();
        }
    }
}
