/*
 * Extension helpers for sequences and lists. They run an async body over items with bounded
 * concurrency, sort a list in place by a selected key in either direction, and pair the items of
 * two sequences that share a key into OldNewValuePair values. The helpers keep no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Web.Common
{
    using Jalrivan.Common;

    public static class EnumerableExtensions
    {
        public static Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body)
        {
            // Uses one partition per logical processor, so a machine with 8 of them awaits at most
            // 8 bodies at once.
            return ForEachAsync(source, Environment.ProcessorCount, body);
        }

        public static Task ForEachAsync<T>(this IEnumerable<T> source, int dop, Func<T, Task> body)
        {
            // The partitioner hands out items on demand across dop partitions, and each partition
            // loops in its own Task.Run, awaiting body for one item before taking the next, so at
            // most dop bodies run at once. A body that throws ends its partition's loop, and
            // WhenAll then faults once every partition has finished.
            return Task.WhenAll(from partition in Partitioner.Create(source).GetPartitions(dop) select Task.Run(async delegate
            {
                using (partition)
                {
                    while (partition.MoveNext())
                    {
                        await body(partition.Current);
                    }
                }
            }));
        }

        /// <summary>
        /// Keys are selected again for both items on every comparison, so an expensive selector is
        /// paid many times per sort.
        /// </summary>
        public static void Sort<T, TKey>(this List<T> list, Func<T, TKey> keySelector)
                where TKey : IComparable
        {
            list.Sort((x, y) =>
            {
                var xKey = keySelector(x);
                var yKey = keySelector(y);

                return xKey.CompareTo(yKey);
            });
        }

        public static void ReverseSort<T, TKey>(this List<T> list, Func<T, TKey> keySelector)
            where TKey : IComparable
        {
            list.Sort((x, y) =>
            {
                var xKey = keySelector(x);
                var yKey = keySelector(y);

                // Negating the comparison reverses the order, e.g. keys 1, 3, 2 sort to 3, 2, 1.
                return -xKey.CompareTo(yKey);
            });
        }

        /// <summary>
        /// Works as an inner join. Items with no match on the other side are dropped, and a key
        /// shared by two old and two new items yields four pairs.
        /// </summary>
        public static IEnumerable<OldNewValuePair<T>> Join<T, TK>(this IEnumerable<T> oldCollection, IEnumerable<T> newCollection, Func<T, TK> keySelector)
        {
            return oldCollection.Join(
                newCollection,
                keySelector,
                keySelector,
                (o, n) => new OldNewValuePair<T>
                              {
                                  Old = o,
                                  New = n
                              });
        }
    }
}
