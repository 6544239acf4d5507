/*
 * Full outer joins of two collections on a key, keeping first-seen key order: every key from a
 * comes first, in a's order, then keys found only in b. For each key every a item is paired with
 * every b item, and a side with no match gets its default. The two-type overload pairs old and new
 * items of one type.
 */
using System;
using Jalrivan.Common;
using System.Collections.Generic;
using System.Linq;
using Web.Common;

namespace Web.Utils
{
    public static class CollectionExtensions
    {
        public static IEnumerable<TResult> FullOuterJoinPreserveOrder<TA, TB, TKey, TResult>
        (
            this ICollection<TA> a,
            ICollection<TB> b,
            Func<TA, TKey> selectKeyA,
            Func<TB, TKey> selectKeyB,
            Func<TA, TB, TKey, TResult> projection,
            TA defaultA = default(TA),
            TB defaultB = default(TB),
            IEqualityComparer<TKey> cmp = null)
        {
            // Without a comparer the join falls back to the key type's default equality.
            cmp = cmp ?? EqualityComparer<TKey>.Default;
            var alookup = a.ToLookup(selectKeyA, cmp);
            var blookup = b.ToLookup(selectKeyB, cmp);

            var keys = new List<TKey>(a.Count);
            var hs = new HashSet<TKey>(cmp);

            // Union dedupes with the default comparer, so the HashSet with cmp removes keys that
            // cmp treats as equal. For example, a keys [1,2] and b keys [2,3] give the order
            // 1,2,3.
            foreach (var key in a.Select(selectKeyA).Union(b.Select(selectKeyB)))
                if (hs.Add(key))
                    keys.Add(key);

            // The query runs lazily. Key 1 above yields (a item, defaultB). A key with two a items
            // and three b items yields six results.
            return from key in keys
                       from xa in alookup[key].DefaultIfEmpty(defaultA)
                       from xb in blookup[key].DefaultIfEmpty(defaultB)
                       select projection(xa, xb, key);
        }

        public static IEnumerable<OldNewValuePair<T>> FullOuterJoinPreserveOrder<T, TKey>
        (
            this ICollection<T> oldCollection,
            ICollection<T> newCollection,
            Func<T, TKey> keySelector)
        {
            // The key is dropped from the result; an item missing on one side is default(T) in Old
            // or New.
            return oldCollection.FullOuterJoinPreserveOrder(newCollection, keySelector, keySelector, (o, n, k) => new OldNewValuePair<T> { Old = o, New = n });
        }
    }
}
