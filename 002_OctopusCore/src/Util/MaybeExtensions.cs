/*
 * Moves between nullable values and Maybe: it filters a sequence down to the present values, and
 * wraps strings or references as Some only when they hold something.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities;

namespace Octopus.Core.Util
{
    public static class MaybeExtensions
    {
        public static IEnumerable<T> WhereSome<T>(this IEnumerable<Maybe<T>> maybes)
        {
            // Deferred, so the sequence is not read until the result is enumerated.
            return maybes
                .Where(m => m.Some())
                .Select(m => m.Value);
        }

        public static Maybe<string> SomeIfNotNullOrEmpty(this string str)
        {
            // An empty string counts as absent, so "" gives None, as null does.
            if (!string.IsNullOrEmpty(str))
            {
                return str.AsSome();
            }

            return Maybe<string>.None;
        }

        public static Maybe<T> SomeIfNotNull<T>(this T value) where T : class
        {
            if (value != null)
            {
                return value.AsSome();
            }

            return Maybe<T>.None;
        }
    }
}
