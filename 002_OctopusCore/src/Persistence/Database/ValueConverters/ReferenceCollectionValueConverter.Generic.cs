/*
 * Converts a ReferenceCollection of string-backed tiny types to and from one string column.
 * WriteDatabase turns each item into its ToString text and joins the items between pipes.
 * ReadDatabase splits the stored text and rebuilds each item through its constructor.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class ReferenceCollectionValueConverter<TType> : ValueConverter<ReferenceCollection<TType>, string> where TType : TinyType<string>
{
    public ReferenceCollectionValueConverter() : base(i => WriteDatabase(i), i => ReadDatabase(i))
    {
    }

    private static string WriteDatabase(ReferenceCollection<TType> referenceCollection)
    {
        var strings = referenceCollection.Select(Stringify);
        return "|" + string.Join("|", strings) + "|";
    }

    private static ReferenceCollection<TType> ReadDatabase(string value)
    {
        return ReferenceCollectionValueConverter.Split(value).Select(Create).ToReferenceCollection();
    }

    /// <summary>
    /// Public so that the read-only converter writes items in exactly the same form.
    /// </summary>
    public static string Stringify(TType value)
    {
        return value.ToString();
    }

    public static TType Create(string value)
    {
        // Looks up the constructor that takes one string, public or not, and runs it with the
        // current culture. Reading fails with a missing-method error for any tiny type that lacks
        // such a constructor.
        return (TType)Activator.CreateInstance(typeof(TType), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, [value], CultureInfo.CurrentCulture)!;
    }
}
