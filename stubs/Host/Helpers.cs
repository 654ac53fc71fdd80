/*
 * Stand-in for the desktop client's path and cache helpers that the plug-ins call.
 */
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    public static class PathResolver
    {
        public static string pz(string path) => path;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// Keeps the most recently used entries up to a capacity, each for a limited time from when it
    /// was added; an expired or missing key gives the default value.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        readonly int _capacity;
        readonly TimeSpan _maxAge;
        readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _entries = new LinkedList<(TKey, TValue, DateTime)>();

        public LruCache(int capacity, TimeSpan maxAge)
        {
            _capacity = capacity;
            _maxAge = maxAge;
        }

        public TValue Get(TKey key)
        {
            for (var node = _entries.First; node != null; node = node.Next)
            {
                if (!EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                    continue;
                _entries.Remove(node);
                if (node.Value.Added < DateTime.UtcNow - _maxAge)
                    return default(TValue);
                _entries.AddFirst(node);
                return node.Value.Value;
            }
            return default(TValue);
        }

        public void Add(TKey key, TValue value)
        {
            Get(key);
            if (_entries.First != null && EqualityComparer<TKey>.Default.Equals(_entries.First.Value.Key, key))
                _entries.RemoveFirst();
            _entries.AddFirst((key, value, DateTime.UtcNow));
            if (_entries.Count > _capacity)
                _entries.RemoveLast();
        }
    }
}
