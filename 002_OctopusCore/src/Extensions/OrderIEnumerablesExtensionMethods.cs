using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Extensions
{
    public static class OrderIEnumerablesExtensionMethods
    {
        /// <summary>
        /// Takes an enumerable of enumerables that have already been sorted and merges them together by swapping between the different enumerables
        /// </summary>
        /// <param name="enumerablesToMerge">Enumerable of enumerables that have already been sorted</param>
        /// <param name="orderFunc">A func to extact the a key from each item in the enumerable, this same key will be used to sort</param>
        /// <typeparam name="T">The type of item in the enuermables</typeparam>
        public static IEnumerable<T> MergeAlreadySortedEnumerables<T, TComparable>(this IEnumerable<IEnumerable<T>> enumerablesToMerge, Func<T, TComparable> orderFunc) where TComparable : IComparable<TComparable>
        {
            // Empty inputs are dropped here. Those enumerators are never disposed.
            var enumerators = enumerablesToMerge
                .Select(e => e.GetEnumerator())
                .Where(e => e.MoveNext())
                .OrderBy(e => orderFunc(e.Current)).ToList();

            while (enumerators.Count > 0)
            {
                // The list is kept sorted by each enumerator's current key, so the head always
                // holds the smallest next item.
                yield return enumerators[0].Current;
                var nextEnumerator = enumerators[0];
                enumerators.RemoveAt(0);
                if (nextEnumerator.MoveNext())
                {
                    var key = orderFunc(nextEnumerator.Current);

                    int i;
                    for (i = 0; i < enumerators.Count; i++)
                    {
                        // Using <= puts the advanced enumerator ahead of those with an equal key,
                        // so runs of equal keys from one source stay together.
                        if (key.CompareTo(orderFunc(enumerators[i].Current)) <= 0)
                        {
                            enumerators.Insert(i, nextEnumerator);
                            break;
                        }
                    }

                    if (i == enumerators.Count)
                    {
                        enumerators.Add(nextEnumerator);
                    }
                }
                else
                {
                    // Only exhausted enumerators reach here; any abandoned mid-way by a caller
                    // that stops early are not disposed.
                    nextEnumerator.Dispose();
                }
            }
        }
    }
}
