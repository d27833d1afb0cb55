using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A set of references to other documents (ids, names or tags), each held once without regard to
/// case.
/// </summary>
public class ReferenceCollection : HashSet<string>
{
    public ReferenceCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public ReferenceCollection(IEnumerable<string> values) : base(values ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
    {
    }

    public ReferenceCollection(string singleValue) : this(new[] { singleValue })
    {
    }

    public static ReferenceCollection One(string value)
    {
        return new ReferenceCollection { value };
    }

    public void AddRange(IEnumerable<string> values)
    {
        UnionWith(values);
    }

    /// <summary>
    /// The values are read before the set is cleared, so a collection can be replaced by itself.
    /// </summary>
    public void ReplaceAll(IEnumerable<string> values)
    {
        var newValues = values.ToList();
        Clear();
        UnionWith(newValues);
    }

    public ReferenceCollection Clone() => new(this);

    public override string ToString()
    {
        return string.Join(", ", this);
    }
}

/// <summary>
/// A set of typed references (tiny type ids), each held once; the type's own equality decides
/// which values are the same.
/// </summary>
public class ReferenceCollection<T> : HashSet<T> where T : notnull
{
    public ReferenceCollection()
    {
    }

    public ReferenceCollection(IEnumerable<T> values) : base(values ?? Enumerable.Empty<T>())
    {
    }

    public static ReferenceCollection<T> One(T value)
    {
        return new ReferenceCollection<T> { value };
    }

    public void AddRange(IEnumerable<T> values)
    {
        UnionWith(values);
    }

    public void ReplaceAll(IEnumerable<T> values)
    {
        var newValues = values.ToList();
        Clear();
        UnionWith(newValues);
    }

    public ReferenceCollection<T> Clone() => new(this);

    public override string ToString()
    {
        return string.Join(", ", this);
    }
}
