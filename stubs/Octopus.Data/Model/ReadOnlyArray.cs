// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Octopus.Data.Model;

/// <summary>
/// An array that cannot be changed once made. Collection expressions (<c>[.. items]</c>) copy
/// their items into a new one.
/// </summary>
[CollectionBuilder(typeof(ReadOnlyArray), nameof(ReadOnlyArray.Create))]
public sealed class ReadOnlyArray<T> : IReadOnlyList<T>
{
    readonly T[] items;

    ReadOnlyArray(T[] items)
    {
        this.items = items;
    }

    /// <summary>Wraps the given array without copying it: the caller must not change it afterwards.</summary>
    public static ReadOnlyArray<T> CreateWithBackingStore(T[] backingStore) => new(backingStore ?? throw new ArgumentNullException(nameof(backingStore)));

    public int Count => items.Length;

    public bool IsEmpty => items.Length == 0;

    public T this[int index] => items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class ReadOnlyArray
{
    public static ReadOnlyArray<T> Create<T>(ReadOnlySpan<T> items) => ReadOnlyArray<T>.CreateWithBackingStore(items.ToArray());

    public static ReadOnlyArray<T> ToReadOnlyArray<T>(this IEnumerable<T> items) => ReadOnlyArray<T>.CreateWithBackingStore(items.ToArray());
}
