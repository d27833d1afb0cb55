/*
 * Collapses repeated runs in a sequence. Remove applies RemoveInternal once for each block length
 * from 1 up to maxDepth, feeding each pass into the next, and returns the original input unchanged
 * if any pass throws.
 */
using Octopus.Core.Infrastructure.ExecutionContext;

namespace Octopus.Core.Infrastructure.ExecutionContext;

public static class ExecutionContextRepetitionRemover
{
    public static IEnumerable<T> Remove<T>(IEnumerable<T> input, int maxDepth)
    {
        // Thrown outside the try, so this is the only exception callers can see.
        if (maxDepth < 1)
        {
            throw new ArgumentException("Depth should be greater than or equal to 1.");
        }

        try
        {
            var result = input.ToArray();
            for (var depth = 1; depth <= maxDepth; depth++)
            {
                result = RemoveInternal(result, depth).ToArray();
            }

            return result;
        }
        catch
        {
            return input;
        }
    }

    private static IEnumerable<T> RemoveInternal<T>(IEnumerable<T> input, int depth)
    {
        var inputArray = input as T[] ?? input.ToArray();
        var inputMemory = new ReadOnlyMemory<T>(inputArray);

        if ((inputMemory.Length <= 1) || (inputMemory.Length < depth * 2))
        {
            return inputArray;
        }

        var result = new List<T>(inputArray[..depth]);
        result.EnsureCapacity(inputArray.Length);
        
        var previousPosition = 0;
        for (var i = depth; i < inputMemory.Length; ++i)
        {
            if (depth > 1)
            {
                // Compares the next depth items with the block at previousPosition. On a match,
                // the whole block is skipped without moving previousPosition; otherwise one item
                // is kept and the block slides by one. For example, depth 2 turns a.b.a.b.c into
                // a.b.c.
                var first = inputMemory[previousPosition..(previousPosition + depth)];
                var second = inputMemory[i..(((i + depth) > inputMemory.Length) ? inputMemory.Length : i + depth)];
                if (second.Span.SequenceEqual(first.Span))
                {
                    i += depth - 1;
                }
                else
                {
                    result.Add(second.Span[0]);
                    previousPosition++;
                }
            }
            else
            {
                // Depth 1 keeps an item only when it differs from the one before, so a.a.b becomes
                // a.b.
                if (!inputMemory.Span[i - 1].Equals(inputMemory.Span[i]))
                {
                    result.Add(inputMemory.Span[i]);
                }
            }
        }

        return result;
    }
}
