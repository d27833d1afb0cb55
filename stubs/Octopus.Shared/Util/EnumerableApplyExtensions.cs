// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class EnumerableApplyExtensions
{
    /// <summary>The items, each passed to the action before it is handed on.</summary>
    public static IEnumerable<T> Apply<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
            yield return item;
        }
    }
}
