/*
 * Joins item names into one string, sorted with the default string comparer and separated by a
 * comma and a space. Example: names B and A give "A, B".
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;

namespace Octopus.Core.Extensions
{
    public static class NamedExtensions
    {
        public static string ToCommaDelimitedNames(this IEnumerable<INamed> machines)
        {
            return string.Join(", ", machines.Select(m => m.Name).OrderBy(s => s));
        }
    }
}
