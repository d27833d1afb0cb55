/*
 * Registers EF Core conversions for reference collection properties. The non-generic
 * ReferenceCollection and ReadOnlyReferenceCollection get fixed converters with a shared comparer.
 * For each given tiny type whose underlying value is a string, the closed generic mutable and
 * read-only collections of that type are then mapped to the matching generic converters.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public static class ReferenceCollectionValueConverterInstaller
{
    public static void Install(ModelConfigurationBuilder configurationBuilder, IEnumerable<Type> tinyTypes)
    {
        configurationBuilder.Properties<ReferenceCollection>()
            .HaveConversion<ReferenceCollectionValueConverter, ReferenceCollectionValueComparer>();

        configurationBuilder.Properties<ReadOnlyReferenceCollection>()
            .HaveConversion<ReadOnlyReferenceCollectionValueConverter, ReferenceCollectionValueComparer>();

        foreach (var tinyType in tinyTypes)
        {
            var underlyingType = tinyType.UnderlyingValueType();
            // Tiny types over any other underlying type are skipped, because the generic
            // converters require TinyType of string. Closing them over an int-backed type, for
            // example, would make MakeGenericType throw.
            if (underlyingType == typeof(string))
            {
                var referenceCollectionType = typeof(ReferenceCollection<>).MakeGenericType(tinyType);
                var valueConverterType = typeof(ReferenceCollectionValueConverter<>).MakeGenericType(tinyType);
                // One comparer, closed over the tiny type and string, serves both the mutable and
                // the read-only collection of that type.
                var valueComparerType = typeof(ReferenceCollectionValueComparer<,>).MakeGenericType(tinyType, underlyingType);
                configurationBuilder.Properties(referenceCollectionType).HaveConversion(valueConverterType, valueComparerType);

                var readOnlyReferenceCollectionType = typeof(ReadOnlyReferenceCollection<>).MakeGenericType(tinyType);
                var readOnlyReferenceCollectionValueConverterType = typeof(ReadOnlyReferenceCollectionValueConverter<>).MakeGenericType(tinyType);
                configurationBuilder.Properties(readOnlyReferenceCollectionType).HaveConversion(readOnlyReferenceCollectionValueConverterType, valueComparerType);
            }
        }
    }
}
