/*
 * Builds TinyTypeValueConverter instances by closing the generic converter over a tiny type and
 * its underlying value type. Install registers that converter for each given tiny type as a
 * property conversion and, for concrete types, also as the default type mapping.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public static class TinyTypeValueConverterInstaller
{
    static readonly Type ValueConverterType = typeof(TinyTypeValueConverter<,>);

    public static ValueConverter CreateValueConverter(Type clrType)
    {
        // For a string-backed tiny type, this creates TinyTypeValueConverter of that type and
        // string.
        return (ValueConverter)Activator.CreateInstance(ValueConverterType.MakeGenericType(clrType, clrType.UnderlyingValueType()))!;
    }

    public static void Install(ModelConfigurationBuilder configurationBuilder, IEnumerable<Type> tinyTypes)
    {
        foreach (var tinyType in tinyTypes)
        {
            var underlyingType = tinyType.UnderlyingValueType();
            var valueConverterType = typeof(TinyTypeValueConverter<,>).MakeGenericType(tinyType, underlyingType);

            // DefaultTypeMapping covers values in queries that aren't bound to a mapped property,
            // such as parameters. It is set only for concrete tiny types, while the property
            // conversion below applies to every tiny type.
            if (!tinyType.IsAbstract)
            {
                configurationBuilder
                    .DefaultTypeMapping(tinyType)
                    .HasConversion(valueConverterType);
            }
            configurationBuilder
                .Properties(tinyType)
                .HaveConversion(valueConverterType);
        }
    }
}
