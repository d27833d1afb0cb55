/*
 * Generic dictionary helpers: order-independent comparison of two dictionaries by key and value,
 * copying into a key-sorted dictionary, and get-or-create lookup.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Extensions
{
    public static class DictionaryExtensionMethods
    {
        public static bool ContainsTheSameKeysAndValuesAs<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> a, IReadOnlyDictionary<TKey, TValue> b, IComparer<TValue> valueComparer)
        {
            // Checking counts first means that finding every key of a in b also proves b has no
            // extra keys.
            if (a.Count != b.Count)
                return false;

            // Values are equal when the supplied comparer returns 0, not by Equals.
            return a.Keys.All(ak => b.TryGetValue(ak, out var bv) && valueComparer.Compare(a[ak], bv) == 0);
        }
        
        /// <summary>
        /// Returns a new instance of the dictionary sorted by the key.
        /// </summary>
        public static SortedDictionary<TKey, TValue> ToSortedDictionary<TKey,TValue>(this IDictionary<TKey,TValue> input, IComparer<TKey> comparer = null)
        {
            // With a null comparer the default key ordering is used; keys equal under the comparer
            // make the constructor throw.
            var s = new SortedDictionary<TKey, TValue>(input, comparer);
            return s;
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, 
            System.Func<TKey, TValue> valueFactory)
        {
            if (dictionary.TryGetValue(key, out TValue value))
            {
                return value;
            }
            else
            {
                // The factory runs only on a miss and receives the key.
                value = valueFactory(key);
                dictionary.Add(key, value);
                return value;
            }
        }
    }
}
