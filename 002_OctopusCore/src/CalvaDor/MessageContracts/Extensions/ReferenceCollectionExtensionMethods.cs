/*
 * Extension methods that wrap any sequence in a ReferenceCollection or
 * ReadOnlyReferenceCollection, handing the values to the collection's constructor, except for one
 * overload that converts each string into a tiny type first.
 */
using System.Collections.Generic;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Extensions;

public static class ReferenceCollectionExtensionMethods
{
    public static ReferenceCollection<T> ToReferenceCollection<T>(this IEnumerable<T> values) where T : notnull
    {
        return new ReferenceCollection<T>(values);
    }

    /// <summary>
    /// Makes each string into a <typeparamref name="T"/> through the tiny type's constructor.
    /// </summary>
    public static ReferenceCollection<T> ToReferenceCollection<T>(this IEnumerable<string> values) where T : TinyType<string>
    {
        // Starts empty and adds in input order, so an empty sequence gives an empty collection.
        var collection = new ReferenceCollection<T>();
        foreach (var value in values)
        {
            collection.Add(TinyType<string>.Create<T>(value));
        }

        return collection;
    }

    /// <summary>
    /// Non-generic: the strings stay strings.
    /// </summary>
    public static ReadOnlyReferenceCollection ToReadOnlyReferenceCollection(this IEnumerable<string> values)
    {
        return new ReadOnlyReferenceCollection(values);
    }

    public static ReadOnlyReferenceCollection<T> ToReadOnlyReferenceCollection<T>(this IEnumerable<T> values) where T : notnull
    {
        return new ReadOnlyReferenceCollection<T>(values);
    }
}
