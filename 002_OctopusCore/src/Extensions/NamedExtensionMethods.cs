/*
 * Joins item names into one string, sorted and separated by a comma and a space; an empty sequence
 * gives an empty string.
 */
using System.Linq;
using Octopus.Data.Model;

namespace Octopus.Core.Extensions;

public static class NamedExtensionMethods
{
    public static string ToCommaDelimitedNames(this IEnumerable<INamed> machines) =>
        string.Join(", ", machines.Select(m => m.Name).OrderBy(s => s));
}
