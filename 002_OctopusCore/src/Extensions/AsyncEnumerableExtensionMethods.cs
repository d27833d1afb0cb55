using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Extensions;

public static class AsyncEnumerableExtensionMethods
{
    /// <summary>
    /// Splits the source into consecutive blocks of blockSize items, e.g. 7 items with size 3 give
    /// blocks of 3, 3 and 1. blockSize must be positive, since zero divides by zero.
    /// </summary>
    public static IAsyncEnumerable<IAsyncEnumerable<T>> BatchWithBlockSize<T>(this IAsyncEnumerable<T> source, int blockSize)
    {
#pragma warning disable CA1305
        return source
            // Encapsulate the value and index it comes with
            .Select((x, index) => (x, index))
            // Group values that have the same block number together
            .GroupBy(x => x.index / blockSize, y => y.x)
            // Convert the result to an async enumerable
            .Select(group => group.ToAsyncEnumerable());
#pragma warning restore CA1305
    }
}
