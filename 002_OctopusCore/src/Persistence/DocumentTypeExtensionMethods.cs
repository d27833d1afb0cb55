/*
 * Reflection helpers that describe document types: whether and under what file name a type is kept
 * in version control, its id type, and the document sets found by scanning the loaded types. The
 * sets are built lazily in a chain: extension mappings feed extra entity configurations, all
 * configurations yield the entity types, and those entity types are matched back against the scan.
 * Each set is computed once, on first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Ocl.Namers;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence
{
    public static class DocumentTypeExtensionMethods
    {
        // Documents tagged with this attribute will be checked into version control (e.g. git).
        public static bool CanBeVersionControlled(this Type documentType)
        {
            return documentType.GetCustomAttributes<CanBeVersionControlledAttribute>().Any();
        }

        // Returns the name that should be used for a document when it is checked into version control.
        // By default the filename is derived from the type name by converting from PascalCasing to underscore_style.
        // However an exception can be made by setting the FileName property of the CanBeVersionControlledAttribute.
        public static string OclFilename(this Type documentType)
        {
            // Single throws when the type has no CanBeVersionControlledAttribute or has more than
            // one, so check CanBeVersionControlled before calling this.
            var overriddenName = documentType.GetCustomAttributes<CanBeVersionControlledAttribute>().Single().FileName;
            if (!string.IsNullOrEmpty(overriddenName))
                return $"{overriddenName}.ocl";

            return new SnakeCaseOclNamer().FormatName(documentType.Name) + ".ocl";
        }

        public static Type GetDocumentIdType(this Type documentType)
        {
            // First throws InvalidOperationException when the type implements no IId<>; for a type
            // implementing IId<string> the result is typeof(string).
            return documentType.GetInterfaces()
                    .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IId<>))
                    .GenericTypeArguments
                    .First();
        }

        /// <summary>
        /// Each non-abstract mapping type must expose a public static Id property, whose value
        /// becomes the table name. A missing property throws on first access, and Lazy with a
        /// factory caches that exception, so every later access throws it again.
        /// </summary>
        private static readonly Lazy<IReadOnlySet<(Type documentType, Type dbDocumentType, string tableName)>>
            LazyExtensionConfigurationDocumentTypes =
                new(() => AppDomainScanner.OctopusTypes
                    .Where(t => !t.IsAbstract && t.IsAssignableToOpenGeneric(typeof(IExtensionConfigurationDocumentMapping<,>)))
                    .Select(t =>
                    {
                        var staticIdProperty = t.GetProperty("Id", BindingFlags.Public | BindingFlags.Static);
                        if (staticIdProperty == null)
                        {
                            throw new InvalidOperationException($"Extension configuration document mapping {t.FullName} must have a static Id property");
                        }

                        // Only the first closed mapping interface is read; its first generic
                        // argument is the document type and its second is the database document
                        // type.
                        var generics = t.GetInterfaces()
                            .First(x => x.IsClosedTypeOf(typeof(IExtensionConfigurationDocumentMapping<,>)))
                            .GetGenericArguments();

                        // The cast requires Id to hold a string; any other type throws
                        // InvalidCastException while the set is being built.
                        return (documentType: generics[0], dbDocumentType: generics[1], tableName: (string)staticIdProperty.GetValue(null)!);
                    })
                    .ToHashSet());

        public static IReadOnlySet<(Type documentType, Type dbDocumentType, string tableName)> ExtensionConfigurationDocumentTypes
            => LazyExtensionConfigurationDocumentTypes.Value;

        /// <summary>
        /// Closes ExtensionConfigurationEntityTypeConfiguration over each mapping's document and
        /// database types, so extension documents are configured without writing a class for each
        /// one.
        /// </summary>
        private static readonly Lazy<IReadOnlySet<Type>> LazyExtensionConfigurationEntityTypeConfigurations =
            new(() =>
                LazyExtensionConfigurationDocumentTypes.Value
                    .Select(c => typeof(ExtensionConfigurationEntityTypeConfiguration<,>).MakeGenericType(c.documentType, c.dbDocumentType))
                    .ToHashSet());

        public static IReadOnlySet<Type> ExtensionConfigurationEntityTypeConfigurations => LazyExtensionConfigurationEntityTypeConfigurations.Value;

        /// <summary>
        /// Takes the entity type argument from every configuration and keeps only non-abstract
        /// types that implement IId&lt;&gt;. GetInterface by name throws AmbiguousMatchException if
        /// a configuration implements IEntityTypeConfiguration for more than one entity.
        /// </summary>
        public static readonly Lazy<IReadOnlySet<Type>> DbContextTypes = new(() =>
            EntityTypeConfigurations
                .Select(t => t.GetInterface("IEntityTypeConfiguration`1")!.GenericTypeArguments.First())
                .Where(t => t.IsClosedTypeOf(typeof(IId<>)))
                .Where(t => !t.IsAbstract)
                .ToHashSet());

        /// <summary>
        /// Keeps only scanned types that also appear in DbContextTypes, so an entity type from
        /// outside the scanned assemblies is left out; the Any lookup is linear for each type.
        /// </summary>
        private static readonly Lazy<IReadOnlySet<Type>> LazyEntityFrameworkDocumentTypes = new(() =>
            AppDomainScanner.OctopusTypes
                .Where(t => DbContextTypes.Value.Any(t.Equals))
                .ToHashSet());

        public static IReadOnlySet<Type> EntityFrameworkDocumentTypes => LazyEntityFrameworkDocumentTypes.Value;

        /// <summary>
        /// Combines the configurations found by scanning with the generated extension
        /// configurations; the HashSet drops duplicates.
        /// </summary>
        private static readonly Lazy<IReadOnlySet<Type>> LazyEntityTypeConfigurations =
            new(() => AppDomainScanner.OctopusTypes.Where(t => t.IsClosedTypeOf(typeof(IEntityTypeConfiguration<>)))
                         .Concat(ExtensionConfigurationEntityTypeConfigurations).ToHashSet());

        public static IReadOnlySet<Type> EntityTypeConfigurations => LazyEntityTypeConfigurations.Value;

        /// <summary>
        /// Collects scanned tiny types that close TinyType&lt;&gt;, for use as strongly typed ids.
        /// </summary>
        private static readonly Lazy<IReadOnlySet<Type>> LazyTinyTypeIdTypes = new(() =>
            AppDomainScanner.OctopusTypes
                .Where(t => t.IsTinyType() && t.IsClosedTypeOf(typeof(TinyType<>)))
                .ToHashSet());

        public static IReadOnlySet<Type> TinyTypeIdTypes => LazyTinyTypeIdTypes.Value;

        /// <summary>
        /// A type counts as normalized only if it has no Json property and is assignable to a known
        /// EF document type, so subclasses of EF documents qualify too.
        /// </summary>
        public static bool IsNormalizedEntityFrameworkDocumentType(this Type documentType)
        {
            // The flags include non-public members, so even a private Json property on the type
            // excludes it; the next line also checks the direct base type, since private
            // properties of a base are not returned from a derived type.
            if (documentType.GetProperty("Json", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null) return false;
            if (documentType.BaseType?.GetProperty("Json", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null) return false;
            return EntityFrameworkDocumentTypes.Any(documentType.IsAssignableTo);
        }
    }
}
