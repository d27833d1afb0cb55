/*
 * Stores a ReadOnlyReferenceCollection in one string column in the same pipe-delimited format as
 * ReferenceCollectionValueConverter, reusing its Join and Split helpers.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class ReadOnlyReferenceCollectionValueConverter : ValueConverter<ReadOnlyReferenceCollection, string>
{
    public ReadOnlyReferenceCollectionValueConverter() : base(i => WriteDatabase(i), i => ReadDatabase(i))
    {
    }

    static string WriteDatabase(ReadOnlyReferenceCollection referenceCollection)
    {
        return ReferenceCollectionValueConverter.Join(referenceCollection);
    }

    /// <summary>
    /// Blank pieces from the split are dropped, so "|a||b|" reads back as a and b.
    /// </summary>
    static ReadOnlyReferenceCollection ReadDatabase(string value)
        => ReferenceCollectionValueConverter.Split(value).ToReadOnlyReferenceCollection();
}
