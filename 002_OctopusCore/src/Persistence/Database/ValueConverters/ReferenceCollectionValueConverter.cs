/*
 * Stores a ReferenceCollection as one string that starts and ends with a pipe and separates items
 * with pipes, and reads it back by splitting. Split and Join are shared with the read-only
 * converter, and Create selects a converter from the collection and element types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class ReferenceCollectionValueConverter : ValueConverter<ReferenceCollection, string>
{
    public ReferenceCollectionValueConverter() : base(i => WriteDatabase(i), i => ReadDatabase(i))
    {
    }

    static string WriteDatabase(ReferenceCollection referenceCollection)
    {
        // For example {"a","b"} becomes "|a|b|", and an empty collection becomes "||".
        return "|" + string.Join("|", referenceCollection) + "|";
    }

    static ReferenceCollection ReadDatabase(string value)
        => Split(value).ToReferenceCollection();

    /// <summary>
    /// Null is treated as empty. "|a|b|" splits into "", "a", "b", "", and the blank pieces are
    /// dropped, leaving a and b. The result is materialized as an array right away.
    /// </summary>
    public static IEnumerable<string> Split(string value)
        => (value ?? string.Empty).Split('|').Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();

    public static string Join(IEnumerable<string> values) => "|" + string.Join("|", values) + "|";

    /// <summary>
    /// A collection type whose name starts with "ReadOnly" gets a read-only converter, others the
    /// mutable one. Tiny-type element types get the generic form closed over clrType, and others
    /// get the string form.
    /// </summary>
    public static ValueConverter Create(Type collectionType, Type clrType)
    {
        return (ValueConverter)Activator.CreateInstance(
            collectionType.Name.StartsWith("ReadOnly")
                ? (clrType.IsTinyType() ? typeof(ReadOnlyReferenceCollectionValueConverter<>).MakeGenericType(clrType) : typeof(ReadOnlyReferenceCollectionValueConverter))
                : (clrType.IsTinyType() ? typeof(ReferenceCollectionValueConverter<>).MakeGenericType(clrType) : typeof(ReferenceCollectionValueConverter)))!;
    }
}
