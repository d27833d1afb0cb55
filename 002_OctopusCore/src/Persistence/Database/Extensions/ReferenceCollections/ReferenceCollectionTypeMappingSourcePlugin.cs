using System;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Extensions.ReferenceCollections
{
    // Implemented in EFC 7.0 as a way for providers to separate inferring type mappings from individual components
    // https://learn.microsoft.com/en-us/ef/core/providers/writing-a-provider#relational-database-providers-1
    public class ReferenceCollectionTypeMappingSourcePlugin : ITypeMappingSourcePlugin, IRelationalTypeMappingSourcePlugin
    {
        /// <summary>
        /// Maps reference collections of strings, or of tiny types over string, to a single string
        /// column with a composed converter and comparer. Any other type returns null.
        /// </summary>
        public CoreTypeMapping? FindMapping(in TypeMappingInfo mappingInfo)
        {
            // Get the CLR type being mapped
            var type = mappingInfo.ClrType;

            // If it's an ReferenceCollection of Strings or a subtype of ReferenceCollection<TinyType<string>, then we can map it.
            if (type == null)
                return null;

            // This codepath is hit through EntityTypeBuilderExtensions.HasTinyTypesValueConverter that explicitly adds a value converter
            // to a property (let's say Weight.Units). But EF already has a mapping for Weight.Units, so it shouldn't even call FindMapping as
            // it would already have an existing mapping that's valid and keep using that.
            // However, during migrations when we explicitly use EntityTypeBuilderExtensions.HasTinyTypesValueConverter, I believe that
            // EF doesn't know the mapping is to an existing known type because it doesn't know about our value converters (which get added
            // to EF somewhere at request time on an EF model and not at startup, due to tenant injection)
            if (!(type.IsAssignableToOpenGeneric(typeof(ReferenceCollection<>))
                  || type.IsAssignableToOpenGeneric(typeof(ReadOnlyReferenceCollection<>))))
                return null;

            // For now, only support string and TinyType<string> for IReferenceCollection<>. Today it's only ProjectIds.
            var genericArgument = type == typeof(ReferenceCollection) ||
                                  type == typeof(ReadOnlyReferenceCollection)
                ? typeof(string)
                : GetCollectionElementType(type);
            if (genericArgument != typeof(string))
            {
                if (!genericArgument.IsTinyType())
                    return null;

                if (genericArgument.UnderlyingValueType() != typeof(string))
                    return null;
            }

            // The converter and the comparer are both built from the same collection type and
            // element type so that saving and change tracking agree.
            var valueConverter = ReferenceCollectionValueConverter.Create(type, genericArgument);
            var valueComparer = ReferenceCollectionValueComparer.Create(type, genericArgument);

            // OctopusDatabaseContext extends OwningContextBase which called ToJson() somewhere. That applies
            // the JsonReaderWriter to any type that implements IReferenceCollection on mapping properties
            // which is Tests.Tinytypes.ProjectIds. We don't want this, because we want it treated as a string instead.
            // So we wrap the value converter, using the same value converters as the JsonReaderWriter. This means we
            // Convert ReferenceCollection<A, B> -> ReferenceCollection<A, B> -> JSON when saving, and
            // Convert JSON -> ReferenceCollection<A, B> -> ReferenceCollection<A, B> when reading
            //
            // The better long term fix is probably to fix ToJson so it can handle the runtime kind of dynamic conversions we need.
            // But then we're back to living off the edge of EF in terms of the mapping environment it controls.
            //
            // Alternatively, we might be able to selectively control how ToJson is applied. It's a WIP in EF.
            //
            // See more discussion at
            // https://github.com/dotnet/efcore/issues/26950#issuecomment-1247432649

            var mapping = StringTypeMapping.Default.WithComposedConverter(valueConverter, valueComparer);

            return mapping;
        }

        public RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            var coreTypeMappingInfo = mappingInfo.CoreTypeMappingInfo;
            var coreMapping = (RelationalTypeMapping?)FindMapping(in coreTypeMappingInfo);

            // Set the relational type mapping information
            return coreMapping?.WithTypeMappingInfo(in mappingInfo);
        }

        private static Type GetCollectionElementType(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (!current.IsGenericType)
                    continue;

                var definition = current.GetGenericTypeDefinition();
                if (definition == typeof(ReferenceCollection<>) || definition == typeof(ReadOnlyReferenceCollection<>))
                    return current.GetGenericArguments()[0];
            }

            return type.GetGenericArguments()[0];
        }
    }
}
