/*
 * Returns a dictionary's value for a key, or default(TValue) such as null, 0 or false when the key
 * is absent. The Dictionary overload lets a call on a concrete Dictionary bind directly to this
 * method.
 */
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var value) ? value : default(TValue);

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var value) ? value : default(TValue);
    }
}
