/*
 * Small shared helpers that do not depend on one another: a one-way pair map, bulk adding to a
 * dictionary, named Tuple subclasses, lazy batching and iteration of sequences, a client hash of
 * entity key values, and a settable running-time function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    /// <summary>A one-to-one map, read as its pairs.</summary>
    public class BiDictionary<TFirst, TSecond> : IEnumerable<KeyValuePair<TFirst, TSecond>>
    {
        /// <summary>
        /// Only the forward map is kept. Add throws ArgumentException for a first value already
        /// present, and enumeration yields the pairs in Dictionary order.
        /// </summary>
        private readonly Dictionary<TFirst, TSecond> _forward = new Dictionary<TFirst, TSecond>();

        public void Add(TFirst first, TSecond second) => _forward.Add(first, second);

        public IEnumerator<KeyValuePair<TFirst, TSecond>> GetEnumerator() => _forward.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// Uses Add, so a key already in the dictionary, or repeated within items, throws
        /// ArgumentException. The items added before that point stay in the dictionary.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
                dictionary.Add(item.Key, item.Value);
        }
    }
}

namespace Shared.Storage
{
    /// <summary>
    /// Equality and hashing come from Tuple, so two pairs compare item by item.
    /// </summary>
    public class Pair<T1, T2> : Tuple<T1, T2>
    {
        public Pair(T1 item1, T2 item2) : base(item1, item2)
        {
        }
    }

    public class Triple<T1, T2, T3> : Tuple<T1, T2, T3>
    {
        public Triple(T1 item1, T2 item2, T3 item3) : base(item1, item2, item3)
        {
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Lazy batching. Five items with size 2 give [a,b], [c,d], [e]. With size 0 the count
        /// never equals the size, so all items come out as one final batch.
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int size)
        {
            var batch = new List<T>(size);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch.ToArray();
                    batch.Clear();
                }
            }
            // The last, shorter batch is yielded only if it holds items, so an empty input yields
            // no batches.
            if (batch.Count > 0)
                yield return batch.ToArray();
        }
    }
}

namespace Finkit.ManicTime.Shared.EntityHashes
{
    /// <summary>
    /// An int[] is hashed as its comma-joined ids, so {3, 7} hashes "3,7". Other values are
    /// formatted with the invariant culture so the text does not vary by locale, and null becomes
    /// the empty string.
    /// </summary>
    public static class EntityHashExtensions
    {
        /// <summary>The hash under which the client finds an entity by its key value.</summary>
        public static uint ToClientHashValue(this object value) =>
            StringHasher.ComputeHash(value is int[] ids ? string.Join(",", ids) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// ApplicationResumeTime is null until something assigns it.
    /// </summary>
    public static class GlobalServices
    {
        /// <summary>How long the application has run, for the exit report.</summary>
        public static Func<TimeSpan> ApplicationResumeTime { get; set; }
    }
}
