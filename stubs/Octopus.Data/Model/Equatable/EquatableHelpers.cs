// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model.Equatable;

/// <summary>
/// Content comparisons for hand-written Equals methods. Two nulls are equal; a null and a
/// non-null are not.
/// </summary>
public static class EquatableHelpers
{
    /// <summary>The same items in the same order.</summary>
    public static bool EnumerablesEqual<T>(this IEnumerable<T>? x, IEnumerable<T>? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return x.SequenceEqual(y, EqualityComparer<T>.Default);
    }

    /// <summary>The same items, in any order.</summary>
    public static bool ReadOnlySetsEqual<T>(this IReadOnlySet<T>? x, IReadOnlySet<T>? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return x.Count == y.Count && x.SetEquals(y);
    }

    /// <summary>The same keys, each with an equal value.</summary>
    public static bool DictionariesEqual<TKey, TValue>(IDictionary<TKey, TValue>? x, IDictionary<TKey, TValue>? y)
        => DictionariesEqual(x, y, static (value, otherValue) => EqualityComparer<TValue>.Default.Equals(value, otherValue));

    /// <summary>The same keys, each with values that <paramref name="valuesEqual"/> finds equal.</summary>
    public static bool DictionariesEqual<TKey, TValue>(IDictionary<TKey, TValue>? x, IDictionary<TKey, TValue>? y, Func<TValue, TValue, bool> valuesEqual)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        if (x.Count != y.Count) return false;
        foreach (var (key, value) in x)
        {
            if (!y.TryGetValue(key, out var otherValue) || !valuesEqual(value, otherValue))
                return false;
        }

        return true;
    }

    /// <summary>The same keys, each with an equal value.</summary>
    public static bool ReadOnlyDictionariesEqual<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue>? x, IReadOnlyDictionary<TKey, TValue>? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        if (x.Count != y.Count) return false;
        foreach (var (key, value) in x)
        {
            if (!y.TryGetValue(key, out var otherValue) || !EqualityComparer<TValue>.Default.Equals(value, otherValue))
                return false;
        }

        return true;
    }
}
