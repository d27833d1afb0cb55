/*
 * Wraps a one-argument function so that each distinct input is computed once. Later calls with
 * that input are answered from a dictionary held by the returned delegate.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Core.Extensions
{
    public static class FunctionExtensions
    {
        public static Func<TInput, TResult> Memoize<TInput, TResult>(this Func<TInput, TResult> function)
        {
            var cache = new Dictionary<TInput, TResult>();
            // Each returned delegate owns its own cache. If the function throws, nothing is stored
            // and the next call computes again.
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
}
