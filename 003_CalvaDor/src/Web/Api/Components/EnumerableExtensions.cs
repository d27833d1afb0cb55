/*
 * Lazily splits a sequence into arrays of batchSize items, with a shorter last array for any
 * remainder.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Web.Api.Components
{
    static class EnumerableExtensions
    {
        public static IEnumerable<IList<T>> Batch<T>(this IEnumerable<T> sequence, int batchSize)
        {
            IList<T> batch = null;
            var count = 0;

            foreach (var item in sequence)
            {
                // A fresh array is made for each batch, so batches already yielded are never
                // overwritten.
                if (batch == null)
                    batch = new T[batchSize];

                batch[count++] = item;

                if (count == batchSize)
                {
                    yield return batch;
                    count = 0;
                    batch = null;
                }
            }

            // For example, five items with size 2 yield [a,b] and [c,d]; count is then 1, so [e]
            // is cut from a two-slot array. An empty sequence yields nothing.
            if (count > 0)
                yield return batch.Take(count).ToArray();
        }
    }
}
