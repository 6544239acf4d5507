using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalrivan.Common
{
    public static class CollectionExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default;
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> factory)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = factory(key);
                dictionary.Add(key, value);
            }

            return value;
        }

        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                set.Add(item);
            }
        }

        /// <summary>
        /// Joins the two sequences by key, keeping every item of either side. Each item of first is
        /// merged with its partner from second, or with default when it has none; an item found only
        /// in second is merged with default in its turn. The order is that of first, then the rest
        /// of second.
        /// </summary>
        public static IEnumerable<T> FullOuterJoinWithPrimaryMerge<T, TKey>(
            this IEnumerable<T> first,
            IEnumerable<T> second,
            Func<T, TKey> keySelector,
            Func<T, T, T> merge)
        {
            var secondByKey = second.ToLookup(keySelector);
            var firstKeys = new HashSet<TKey>();
            foreach (var item in first)
            {
                var key = keySelector(item);
                firstKeys.Add(key);
                yield return merge(item, secondByKey[key].FirstOrDefault());
            }

            foreach (var item in second)
            {
                if (!firstKeys.Contains(keySelector(item)))
                {
                    yield return merge(item, default);
                }
            }
        }
    }
}
