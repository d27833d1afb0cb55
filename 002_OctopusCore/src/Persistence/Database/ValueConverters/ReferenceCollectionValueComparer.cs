/*
 * Supplies Entity Framework change-tracking comparers for reference collection properties: a
 * string version and a generic version for tiny-type elements, with the same logic. Equality walks
 * both sets in enumeration order, hashing mixes the set type with each item, and snapshots rebuild
 * mutable collections while passing read-only ones through. Create picks the variant at runtime
 * from the element type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class ReferenceCollectionValueComparer : ValueComparer<IReadOnlySet<string>>
{
    public ReferenceCollectionValueComparer() : base(
        (left, right) => SequenceEquals(left, right),
        instance => HashCode(instance!),
        instance => CreateSnapshot(instance))
    {
    }

    /// <summary>
    /// Two nulls are equal and a single null is unequal; otherwise SequenceEqual compares items
    /// pairwise in enumeration order rather than by set membership.
    /// </summary>
    static bool SequenceEquals(IReadOnlySet<string>? left, IReadOnlySet<string>? right)
    {
        if (left == null)
            return right == null;

        return right != null && left.SequenceEqual(right);
    }

    /// <summary>
    /// Seeds the hash with the set type, then adds each item in enumeration order; System.HashCode
    /// values differ between processes, so the result is only for in-memory use.
    /// </summary>
    static int HashCode(IReadOnlySet<string> instance)
    {
        var hc = new HashCode();
        hc.Add(typeof(IReadOnlySet<string>));
        foreach (var item in instance)
            hc.Add(item);
        return hc.ToHashCode();
    }

    /// <summary>
    /// A ReferenceCollection is rebuilt as a new instance so that later edits to the tracked one
    /// show up as changes; a ReadOnlyReferenceCollection is returned as is; any other IReadOnlySet
    /// implementation throws.
    /// </summary>
    static IReadOnlySet<string> CreateSnapshot(IReadOnlySet<string> instance)
    {
        return instance switch
        {
            ReferenceCollection rc => new ReferenceCollection(rc),
            ReadOnlyReferenceCollection rrc => rrc,
            _ => throw new InvalidOperationException("ReferenceCollectionValueComparer does not support " + instance.GetType()
                .FullName)
        };
    }

    /// <summary>
    /// A tiny-type clrType gets the generic comparer closed over it and its UnderlyingValueType();
    /// any other type gets the string comparer. Both are built through their parameterless
    /// constructors.
    /// </summary>
    public static ValueComparer Create(Type collectionType, Type clrType)
    {
        return (ValueComparer)Activator.CreateInstance(
            clrType.IsTinyType()
                ? typeof(ReferenceCollectionValueComparer<,>).MakeGenericType(clrType, clrType.UnderlyingValueType())
                : typeof(ReferenceCollectionValueComparer))!;
    }
}

/// <summary>
/// Same logic for sets of TinyType&lt;TUnderlying&gt; elements; item equality and hashing come from
/// TType's own Equals and GetHashCode.
/// </summary>
public class ReferenceCollectionValueComparer<TType, TUnderlying> : ValueComparer<IReadOnlySet<TType>>
    where TType : TinyType<TUnderlying>
    where TUnderlying : IComparable
{
    public ReferenceCollectionValueComparer() : base(
        (left, right) => SequenceEquals(left, right),
        instance => HashCode(instance),
        instance => CreateSnapshot(instance))
    {
    }

    static bool SequenceEquals(IReadOnlySet<TType>? left, IReadOnlySet<TType>? right)
    {
        if (left == null)
            return right == null;

        return right != null && left.SequenceEqual(right);
    }

    static int HashCode(IReadOnlySet<TType> instance)
    {
        var hc = new HashCode();
        hc.Add(typeof(IReadOnlySet<TType>));
        foreach (var item in instance)
            hc.Add(item);
        return hc.ToHashCode();
    }

    static IReadOnlySet<TType> CreateSnapshot(IReadOnlySet<TType> instance)
    {
        return instance switch
        {
            ReferenceCollection<TType> rc => new ReferenceCollection<TType>(rc),
            ReadOnlyReferenceCollection<TType> rrc => rrc,
            _ => throw new InvalidOperationException("ReferenceCollectionValueComparer does not support " + instance.GetType()
                .FullName)
        };
    }
}
