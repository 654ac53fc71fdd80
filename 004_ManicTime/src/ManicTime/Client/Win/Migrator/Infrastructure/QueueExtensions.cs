/*
 * Lazily takes up to count items off the front of a queue, stopping early if it empties; nothing
 * is dequeued until the result is enumerated.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Infrastructure {
    public static class QueueExtensions {
        public static IEnumerable<T> DequeueRange<T>(this Queue<T> queue, int count) {
            // Count is tested first, so a zero or negative count yields nothing.
            while(queue.Count > 0 && count-- > 0) {
                yield return queue.Dequeue();
            }
        }
        public static IEnumerable<T> DequeueRange<T>(this ConcurrentQueue<T> queue, 
            int count) {
            while(count-- > 0) {
                if(queue.TryDequeue(out var item)) {
                    yield return item;
                }
                else {
                    // An empty concurrent queue, possibly drained by another thread, ends the
                    // sequence early.
                    yield break;
                }
            }
        }
    }
}
