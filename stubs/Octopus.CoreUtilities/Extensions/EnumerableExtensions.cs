// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class EnumerableExtensions
{
    /// <summary>True when the sequence has no items.</summary>
    public static bool None<T>(this IEnumerable<T> items) => !items.Any();

    /// <summary>True when no item matches.</summary>
    public static bool None<T>(this IEnumerable<T> items, Func<T, bool> predicate) => !items.Any(predicate);

    /// <summary>
    /// True when the sequence has an item; null counts as empty. Called as a static method (not an
    /// extension, which would clash with LINQ's Any wherever this namespace is imported).
    /// </summary>
    public static bool Any<T>(IEnumerable<T>? items) => items != null && items.Any();

    /// <summary>True when the sequence has an item; a null sequence counts as empty.</summary>
    public static bool SafeAny<T>(this IEnumerable<T>? items) => items != null && items.Any();

    /// <summary>True for a null or an empty sequence.</summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items is null || !items.Any();

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> items) where T : class
        => items.Where(i => i is not null)!;

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> items) where T : struct
        => items.Where(i => i.HasValue).Select(i => i!.Value);

    public static IEnumerable<string> WhereNotNullOrWhiteSpace(this IEnumerable<string?> items)
        => items.Where(i => !string.IsNullOrWhiteSpace(i))!;

    /// <summary>Drops the null and empty texts (blank ones stay).</summary>
    public static IEnumerable<string> WhereNotNullOrEmpty(this IEnumerable<string?> items)
        => items.Where(i => !string.IsNullOrEmpty(i))!;

    /// <summary>The one item of a sequence that has exactly one; otherwise (none or several) the default.</summary>
    public static T? OnlyOrDefault<T>(this IEnumerable<T> items)
    {
        using var e = items.GetEnumerator();
        if (!e.MoveNext()) return default;
        var only = e.Current;
        return e.MoveNext() ? default : only;
    }

    /// <summary>Runs the action on each item, in order.</summary>
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    /// <summary>A sequence of the one item.</summary>
    public static IEnumerable<T> ToEnumerable<T>(this T item)
    {
        yield return item;
    }

    /// <summary>The items, read once, as a list that cannot be changed.</summary>
    public static IReadOnlyList<T> AsReadOnly<T>(this IEnumerable<T> items)
        => items as IReadOnlyList<T> ?? items.ToList().AsReadOnly();

    /// <summary>The items' texts joined with the separator (", " when none is given); a null item adds nothing.</summary>
    public static string StringJoin<T>(this IEnumerable<T> items, string separator = ", ") => string.Join(separator, items);

    /// <summary>The text the selector makes of each item, joined with the separator.</summary>
    public static string StringJoin<T>(this IEnumerable<T> items, string separator, Func<T, string?> selector)
        => string.Join(separator, items.Select(selector));

    /// <summary>'a', 'b', 'c'</summary>
    public static string ToSingleQuotedCommaSeperated(this IEnumerable<string?> items)
        => string.Join(", ", items.Select(i => $"'{i}'"));
}
