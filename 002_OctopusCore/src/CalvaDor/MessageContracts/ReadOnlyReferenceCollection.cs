/*
 * Wraps a hash set of strings, compared without regard to case, behind a read-only set interface
 * so callers can query it but never change it. The generic form does the same for any non-null
 * type, using its default equality. The string form can also keep a copy sorted once in its
 * constructor; enumeration and ToString then use that order instead of the set's own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A set of references that cannot be changed once made; values compare without regard to case.
/// </summary>
public class ReadOnlyReferenceCollection : IReadOnlySet<string>
{
    readonly HashSet<string> values;
    /// <summary>
    /// Null unless sorting was asked for. When set, it holds exactly the items of values, after
    /// duplicates have been removed.
    /// </summary>
    readonly IReadOnlyList<string>? sorted;

    public ReadOnlyReferenceCollection() : this(Enumerable.Empty<string>())
    {
    }

    public ReadOnlyReferenceCollection(IEnumerable<string> values)
    {
        // A null sequence gives an empty set. Items differing only in case collapse to the first
        // one seen, so "Env-1" and "env-1" count as 1.
        this.values = new HashSet<string>(values ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With sortReferences the references are enumerated (and so written) in ordinal order, so
    /// equal sets give the same output whatever order they came in.
    /// </summary>
    public ReadOnlyReferenceCollection(IEnumerable<string> values, bool sortReferences) : this(values)
    {
        // Ordinal order sorts by character code, so "b", "A" enumerate as "A", "b", with capitals
        // before lower case.
        if (sortReferences)
            sorted = this.values.OrderBy(v => v, StringComparer.Ordinal).ToList();
    }

    public int Count => values.Count;
    public bool Contains(string item) => values.Contains(item);
    /// <summary>
    /// These set operations compare the other sequence's items under this set's case-insensitive
    /// rule.
    /// </summary>
    public bool IsProperSubsetOf(IEnumerable<string> other) => values.IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<string> other) => values.IsProperSupersetOf(other);
    public bool IsSubsetOf(IEnumerable<string> other) => values.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<string> other) => values.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<string> other) => values.Overlaps(other);
    public bool SetEquals(IEnumerable<string> other) => values.SetEquals(other);
    /// <summary>
    /// Without a sorted copy the hash set's order is used, and it guarantees no order.
    /// </summary>
    public IEnumerator<string> GetEnumerator() => sorted?.GetEnumerator() ?? values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Joins through GetEnumerator, so a sorted collection prints sorted, e.g. "A, b".
    /// </summary>
    public override string ToString() => string.Join(", ", this);
}

/// <summary>
/// A set of typed references that cannot be changed once made.
/// </summary>
public class ReadOnlyReferenceCollection<T> : IReadOnlySet<T> where T : notnull
{
    readonly HashSet<T> values;

    public ReadOnlyReferenceCollection() : this(Enumerable.Empty<T>())
    {
    }

    public ReadOnlyReferenceCollection(IEnumerable<T> values)
    {
        // A null sequence gives an empty set; items are deduplicated by T's default equality.
        this.values = new HashSet<T>(values ?? Enumerable.Empty<T>());
    }

    public int Count => values.Count;
    public bool Contains(T item) => values.Contains(item);
    public bool IsProperSubsetOf(IEnumerable<T> other) => values.IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<T> other) => values.IsProperSupersetOf(other);
    public bool IsSubsetOf(IEnumerable<T> other) => values.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<T> other) => values.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<T> other) => values.Overlaps(other);
    public bool SetEquals(IEnumerable<T> other) => values.SetEquals(other);
    public IEnumerator<T> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Joins the set directly, in hash-set order; this form never sorts.
    /// </summary>
    public override string ToString() => string.Join(", ", values);
}
