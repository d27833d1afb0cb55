// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class StringEnumerableExtensions
{
    /// <summary>The texts that are neither null nor empty, in order.</summary>
    public static IEnumerable<string> WhereNotNullOrEmpty(this IEnumerable<string?> items)
        => items.Where(i => !string.IsNullOrEmpty(i))!;
}
