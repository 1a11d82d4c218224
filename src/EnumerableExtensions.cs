using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Sequence helpers for unsigned sums and counts, which LINQ's Sum and Count do not offer for
    /// UInt32 and UInt64.
    /// </summary>
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Projects each element and sums the results with overflow checking. An empty source gives
        /// 0.
        /// </summary>
        public static UInt64 Sum<TSource>(this IEnumerable<TSource> source, Func<TSource, UInt64> selector)
        {
            return source.Select(selector).Sum();
        }

        public static UInt32 Sum<TSource>(this IEnumerable<TSource> source, Func<TSource, UInt32> selector)
        {
            return source.Select(selector).Sum();
        }

        /// <summary>
        /// The source is copied once with ToArray, so a lazy source is enumerated exactly once.
        /// checked makes overflow throw OverflowException instead of wrapping; for example,
        /// UInt64.MaxValue + 1 throws.
        /// </summary>
        public static UInt64 Sum(this IEnumerable<UInt64> source)
        {
            if (source == null) throw new ArgumentNullException("source");

            var values = source.ToArray();
            UInt64 result = 0;

            for (var i = 0; i < values.Length; i++)
            {
                result = checked(result + values[i]);
            }

            return result;
        }

        /// <summary>
        /// This is the 32-bit form of the checked sum: 4,294,967,295 + 1 throws OverflowException.
        /// An empty source gives 0.
        /// </summary>
        public static UInt32 Sum(this IEnumerable<UInt32> source)
        {
            if (source == null) throw new ArgumentNullException("source");

            var values = source.ToArray();
            UInt32 result = 0;

            for (var i = 0; i < values.Length; i++)
            {
                result = checked(result + values[i]);
            }

            return result;
        }

        /// <summary>
        /// Collections report their Count without being enumerated, and a non-negative int always
        /// fits in UInt32. Other sequences are walked once, and the checked increment throws past
        /// 4,294,967,295 items.
        /// </summary>
        public static UInt32 UCount<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null) throw new ArgumentNullException("source");

            var genericCollection = source as ICollection<TSource>;
            if (genericCollection != null)
            {
                return Convert.ToUInt32(genericCollection.Count);
            }

            var collection = source as ICollection;
            if (collection != null)
            {
                return Convert.ToUInt32(collection.Count);
            }

            var count = 0u;

            using (var e = source.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    count = checked(count + 1);
                }
            }

            return count;
        }

        /// <summary>
        /// Sums x*x in single precision with no overflow check, so very large inputs give positive
        /// infinity rather than an exception. For example, {1, 2, 3} gives 14. An empty source
        /// gives 0.
        /// </summary>
        public static Single SumOfSquares(this IEnumerable<Single> source)
        {
            if (source == null) throw new ArgumentNullException("source");

            var values = source.ToArray();
            var result = 0f;

            for (var i = 0; i < values.Length; i++)
            {
                result += (values[i] * values[i]);
            }

            return result;
        }

        /// <summary>
        /// Returns distinct elements from a sequence by using the default equality comparer to compare values.
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of key to distinguish elements by.</typeparam>
        /// <param name="source">The sequence to remove duplicate elements from.</param>
        /// <param name="keySelector">A function to extract the key for each element.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> that contains distinct elements from the source sequence.</returns>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return source.DistinctBy(keySelector, EqualityComparer<TKey>.Default);
        }

        /// <summary>
        /// Returns distinct elements from a sequence by using a specified <see cref="IEqualityComparer{T}"/> to compare values.
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of key to distinguish elements by.</typeparam>
        /// <param name="source">The sequence to remove duplicate elements from.</param>
        /// <param name="keySelector">A function to extract the key for each element.</param>
        /// <param name="comparer">An equality comparer to compare keys.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> that contains distinct elements from the source sequence.</returns>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (keySelector == null) throw new ArgumentNullException("keySelector");
            if (comparer == null) throw new ArgumentNullException("comparer");

            // Arguments are validated at call time. The filtering runs only when the result is
            // enumerated.
            return DistinctByImpl(source, keySelector, comparer);
        }

        /// <summary>
        /// Returns distinct elements from a sequence by using a specified <see cref="IEqualityComparer{T}"/> to compare values.
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <typeparam name="TKey">The type of key to distinguish elements by.</typeparam>
        /// <param name="source">The sequence to remove duplicate elements from.</param>
        /// <param name="keySelector">A function to extract the key for each element.</param>
        /// <param name="comparer">An equality comparer to compare keys.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> that contains distinct elements from the source sequence.</returns>
        private static IEnumerable<TSource> DistinctByImpl<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            // Keeps the first element for each key, in source order. Each enumeration starts a new
            // key set.
            var knownKeys = new HashSet<TKey>(comparer);
            foreach (var element in source.Where(element => knownKeys.Add(keySelector(element))))
                yield return element;
        }

        /// <summary>
        /// Determines whether a sequence contains any elements and is not null.
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of <paramref name="source"/>.</typeparam>
        /// <param name="source">The <see cref="IEnumerable{T}"/> to check for emptiness.</param>
        /// <returns>true if the source sequence contains any elements and is not null; otherwise, false.</returns>
        public static bool NotNullOrEmpty<TSource>(this IEnumerable<TSource> source)
        {
            // Null and empty both give false. Any stops after the first element.
            return source != null && source.Any();
        }
    }
}
