using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalrivan.Common
{
    /// <summary>
    /// LINQ-style helpers for splitting sequences into batches.
    /// </summary>
    public static class MoreEnumerable
    {
        /// <summary>
        /// Batches the source sequence into sized buckets.
        /// </summary>
        /// <typeparam name="TSource">Type of elements in <paramref name="source"/> sequence.</typeparam>
        /// <param name="source">The source sequence.</param>
        /// <param name="size">Size of buckets.</param>
        /// <returns>A sequence of equally sized buckets containing elements of the source collection.</returns>
        /// <remarks> <para> This operator uses deferred execution and streams its results (buckets and bucket content).</para> <para> When more than one bucket is in a result, buckets are lazily created as the result sequence is 
        /// enumerated. For this reason, it's important that if you use this operator that you also enumerate the bucket sequence with a <c>foreach</c> loop and that you do not use any of the standard query operators that force 
        /// immediate evaluation (such as <c>ToList</c>) on this intermediate sequence.</para> <code><![CDATA[
        /// int i = 0;
        /// var q = from g in items.Batch(3) 
        ///         select g.Select(x => new 
        ///         { 
        ///           GroupNumber = i++, 
        ///           Item = x 
        ///         });
        ///
        /// foreach (var batch in q) 
        ///     foreach (var item in batch) 
        ///         Console.WriteLine(item.GroupNumber + ": " + item.Item);
        /// ]]></code></remarks>
        public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(
            this IEnumerable<TSource> source,
            int size)
        {
            return source.Batch(size, x => x);
        }

        /// <summary>
        /// Batches the source sequence into sized buckets and applies a projection to each bucket.
        /// </summary>
        /// <typeparam name="TSource">Type of elements in <paramref name="source"/> sequence.</typeparam>
        /// <typeparam name="TResult">Type of result returned by <paramref name="resultSelector"/>.</typeparam>
        /// <param name="source">The source sequence.</param>
        /// <param name="size">Size of buckets.</param>
        /// <param name="resultSelector">The projection to apply to each bucket.</param>
        /// <returns>A sequence of projections on equally sized buckets containing elements of the source collection.</returns>
        /// <remarks> <para> This operator uses deferred execution and streams its results (buckets and bucket content).</para> <para> When more than one bucket is in a result, buckets are lazily created as the result sequence is 
        /// enumerated. For this reason, it's important that if you use this operator that you do not use any of the standard query operators that force immediate evaluation (such as <c>ToList</c>) on this 
        /// intermediate sequence.</para> <code><![CDATA[
        /// int i = 0;
        /// var q = from batch in items.Batch(3, batch => new 
        ///                                              { 
        ///                                                GroupNumber = i++, 
        ///                                                Items = batch 
        ///                                              })
        ///         from item in batch.Items
        ///         select batch.GroupNumber + ": " + item;
        /// ]]></code></remarks>
        public static IEnumerable<TResult> Batch<TSource, TResult>(
            this IEnumerable<TSource> source,
            int size,
            Func<IEnumerable<TSource>, TResult> resultSelector)
        {
            // These checks sit outside the iterator so bad arguments throw at the call, not on
            // first enumeration.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            if (resultSelector == null)
            {
                throw new ArgumentNullException(nameof(resultSelector));
            }

            return BatchImpl(source, size, resultSelector);
        }

        /// <summary>
        /// Seven items with size 3 yield buckets of 3, 3 and 1 items, and an empty source yields no
        /// buckets at all.
        /// </summary>
        private static IEnumerable<TResult> BatchImpl<TSource, TResult>(
            this IEnumerable<TSource> source,
            int size,
            Func<IEnumerable<TSource>, TResult> resultSelector)
        {
            TSource[] bucket = null;
            var count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                {
                    // A new array is made for every bucket, so a bucket that has already been
                    // yielded is never overwritten by later items.
                    bucket = new TSource[size];
                }

                bucket[count++] = item;

                // The bucket is fully buffered before it's yielded
                if (count != size)
                {
                    continue;
                }

                // Wrapping the array in Select keeps the selector from casting the bucket back to
                // an array and changing it.
                yield return resultSelector(bucket.Select(x => x));

                bucket = null;
                count = 0;
            }

            // Return the last bucket with all remaining elements
            if (bucket != null && count > 0)
            {
                // Take trims the unused default slots of the partly filled final array.
                yield return resultSelector(bucket.Take(count));
            }
        }
    }
}
