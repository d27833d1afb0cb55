/*
 * Wraps a one-argument function so each distinct input is computed once, and later calls with an
 * equal input return the stored result.
 */
namespace Octopus.Core.Extensions;

public static class FunctionExtensionMethods
{
    public static Func<TInput, TResult> Memoize<TInput, TResult>(this Func<TInput, TResult> function)
    {
        // The dictionary is captured by the returned delegate, so every call of that delegate
        // shares it and entries are never removed.
        var cache = new Dictionary<TInput, TResult>();

        return input =>
        {
            if (cache.TryGetValue(input, out var result))
                return result;

            result = function(input);
            cache.Add(input, result);
            return result;
        };
    }
}
