/*
 * Stores a ReadOnlyReferenceCollection of string-backed tiny types in one string column as
 * pipe-delimited text. It reuses the Stringify, Split and Create helpers of the
 * ReferenceCollection converters, so both collection kinds share one stored format.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class ReadOnlyReferenceCollectionValueConverter<TType> : ValueConverter<ReadOnlyReferenceCollection<TType>, string> where TType : TinyType<string>
{
    public ReadOnlyReferenceCollectionValueConverter() : base(i => WriteDatabase(i), i => ReadDatabase(i))
    {
    }

    private static string WriteDatabase(ReadOnlyReferenceCollection<TType> referenceCollection)
    {
        var strings = referenceCollection.Select(ReferenceCollectionValueConverter<TType>.Stringify);
        // Pipes wrap the list at both ends: values A and B become |A|B|, and an empty collection
        // becomes ||.
        return "|" + string.Join("|", strings) + "|";
    }

    private static ReadOnlyReferenceCollection<TType> ReadDatabase(string value)
    {
        return ReferenceCollectionValueConverter.Split(value).Select(ReferenceCollectionValueConverter<TType>.Create).ToReadOnlyReferenceCollection();
    }
}
