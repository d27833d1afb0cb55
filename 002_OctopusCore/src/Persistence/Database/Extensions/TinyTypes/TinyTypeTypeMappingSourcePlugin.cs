using System;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes
{
    // Implemented in EFC 7.0 as a way for providers to separate inferring type mappings from individual components
    // https://learn.microsoft.com/en-us/ef/core/providers/writing-a-provider#relational-database-providers-1
    // Registered in TinyTypeTypeMappingSourceInitializer
    public class TinyTypeTypeMappingSourcePlugin : ITypeMappingSourcePlugin, IRelationalTypeMappingSourcePlugin
    {
        private readonly Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal.SqlServerTypeMappingSource innerMappingSource;

        public TinyTypeTypeMappingSourcePlugin(
            IValueConverterSelector valueConverterSelector,
            IJsonValueReaderWriterSource jsonValueReaderWriterSource)
        {
            // Unfortunately, the EF Core 7 SQL Server type mapping source is sealed so we cannot just change the
            // TypeMappingSourcePlugins and then delegate the work to the inner mapping source.
            // Instead, we delegate the primitive type mappings to a type mapping source that has no plugins registered.
            // The downside is that if somebody registers another type mapping source plugin then we won't be aware of it.
            innerMappingSource = MappingSourceWithoutPlugins(valueConverterSelector, jsonValueReaderWriterSource);
        }

        /// <summary>
        /// Returns null for anything that is not a tiny type, so EF Core falls back to its own
        /// mappings; a tiny type whose underlying value type has no SQL Server mapping also yields
        /// null.
        /// </summary>
        public CoreTypeMapping? FindMapping(in TypeMappingInfo mappingInfo)
        {
            if (mappingInfo.ClrType == null)
                return null;

            if (!mappingInfo.ClrType.IsTinyType())
                return null;

            // EF Core 7 supports converting from a nullable type to multiple provider types.
            // Implementing IRelationalTypeMappingSourcePlugin will cause it to check whether we can handle the
            // conversion from the provider type (e.g. non-nullable int) to the nullable type (e.g. nullable CalvaDorNodeId).
            // This would return a match and cause an error when trying to work out which type is more appropriate.

            // Work out if the type can be mapped by the inner SqlServerTypeMappingSource
            CoreTypeMapping? mapping = innerMappingSource.FindMapping(mappingInfo.ClrType.UnderlyingValueType());

            // Compose in the value converter to convert to/from the provider type.
            mapping = mapping?.WithComposedConverter(TinyTypeValueConverterInstaller.CreateValueConverter(mappingInfo.ClrType));

            return mapping;
        }

        /// <summary>
        /// The relational overload returns the core result; the cast assumes the inner source
        /// always builds relational mappings.
        /// </summary>
        public RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            var mi = mappingInfo.CoreTypeMappingInfo;
            return (RelationalTypeMapping?)FindMapping(in mi);
        }

        /// <summary>
        /// The inner source is built with empty plugin lists, so it cannot call back into this
        /// plugin and recurse on the same type.
        /// </summary>
        private static Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal.SqlServerTypeMappingSource
            MappingSourceWithoutPlugins(
                IValueConverterSelector valueConverterSelector,
                IJsonValueReaderWriterSource jsonValueReaderWriterSource)
        {
            // We are using an internal API here... https://github.com/dotnet/efcore/issues/28718

            var typeMappingSourceDependencies = new TypeMappingSourceDependencies(
                valueConverterSelector,
                jsonValueReaderWriterSource,
                Array.Empty<ITypeMappingSourcePlugin>());

            var relationalTypeMappingSourceDependencies = new RelationalTypeMappingSourceDependencies(
                Array.Empty<IRelationalTypeMappingSourcePlugin>());

            var defaultMappingSource = new Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal.SqlServerTypeMappingSource(
                typeMappingSourceDependencies,
                relationalTypeMappingSourceDependencies,
                new Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal.SqlServerSingletonOptions());

            return defaultMappingSource;
        }
    }
}
