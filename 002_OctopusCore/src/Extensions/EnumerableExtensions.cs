/*
 * Small LINQ helpers. They wrap id strings in a ReferenceCollection, take or skip elements until a
 * predicate first holds, and turn one item into a one-element sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static ReferenceCollection ToReferenceCollection(this IEnumerable<string> source)
        {
            return new ReferenceCollection(source);
        }

        /// <summary>
        /// Stops just before the first element that matches, so the match itself is left out.
        /// </summary>
        public static IEnumerable<TSource> TakeUntil<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate) 
        {
            return source.TakeWhile(x => !predicate(x));
        }

        /// <summary>
        /// Begins at the first element that matches, so the match itself is kept.
        /// </summary>
        public static IEnumerable<TSource> SkipUntil<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate) 
        {
            return source.SkipWhile(x => !predicate(x));
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the sequence is enumerated.
        /// </summary>
        public static IEnumerable<TSource> Yield<TSource>(this TSource item)
        {
            yield return item;
        }
    }
}
