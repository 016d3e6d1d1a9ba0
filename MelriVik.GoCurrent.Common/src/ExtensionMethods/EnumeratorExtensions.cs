using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.ExtensionMethods
{
    /// <summary>
    /// Small enumeration helpers.
    /// </summary>
    public static class EnumeratorExtensions
    {
        /// <summary>
        ///     Iterates through all of the items in an IEnumerable. This is from a coding issue where the records are
        ///     returned as expected when ToList is called, but not when a foreach is called directly.
        /// </summary>
        public static void DummyIterate<T>(this IEnumerable<T> enumerable)
        {
            // Forces a full pass over the sequence so a deferred query actually runs; the items
            // are thrown away.
            foreach (T item in enumerable)
            {
            }
        }

        /// <summary>
        /// Similiar to Distinct but takes a policy to generate a key to compare and distinct.
        /// </summary>
        /// <typeparam name="TSource">Source type</typeparam>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <param name="source">Source enumerable</param>
        /// <param name="keySelector">Function to get the key</param>
        /// https://stackoverflow.com/a/5969101
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            // Keys are compared with the default equality comparer for TKey. The first element
            // with a given key wins.
            var seenKeys = new HashSet<TKey>();
            // The sequence is lazy, so the source is only read when the result is enumerated.
            foreach (var element in source)
            {
                // HashSet.Add returns false for a key that has already been seen.
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
