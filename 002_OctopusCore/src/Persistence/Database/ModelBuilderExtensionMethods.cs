/*
 * Extends EF Core's ModelBuilder so the context can build its model from configuration types that
 * are known only as Type values at runtime. ConfigureEntityTypeConfigurations chooses those types,
 * from the core assembly plus the extension configurations, and passes them to
 * ApplyConfigurations, which calls the generic ApplyConfiguration through reflection.
 * ConfigureMasterKeyEncryption then replaces the value converters on sensitive properties. It only
 * visits entity types already in the model, so it has to run after the configurations are applied.
 * HasParameters sets a type mapping on each named parameter of a database function.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Security.MasterKey;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Persistence.Database;

public static class ModelBuilderExtensionMethods
{
    // https://github.com/dotnet/efcore/issues/17050#issuecomment-1293220170
    public static void ApplyConfigurations(this ModelBuilder builder,
        EntityTypeConfigurationFactory entityTypeConfigurationFactory,
        Type[] entityTypeConfigurationTypes)
        // All types are variants on Configuration<DocumentEntityOfSomeKind>
        //
        // The below line emulates `builder.ApplyConfiguration(entityTypeConfigurationTypeFactory())`
        // which is compiled to `builder.ApplyConfiguration<entityTypeType>((IEntityTypeConfiguration<entityTypeType>)entityTypeConfigurationTypeFactory());`
        // It means the standard framework code can find, at runtime, the concrete type <entityTypeType> against which to apply the configuration.
        // We have to emulate this because we have an array of Types and not an array of IEntityTypeConfigurations,
        // which wedges us from the world of generics
        {
            // Single throws unless exactly one public generic ApplyConfiguration overload takes
            // one IEntityTypeConfiguration<> parameter, so the lookup fails loudly if the overload
            // set changes.
            var applyConfigurationMethodInfo = typeof(ModelBuilder)
                .GetMethods()
                .Single(e => e is
                { Name: nameof(ModelBuilder.ApplyConfiguration)
                    , ContainsGenericParameters: true
                } && e.GetParameters().SingleOrDefault()?.ParameterType.GetGenericTypeDefinition() == typeof(IEntityTypeConfiguration<>));


            foreach (var entityTypeConfigurationType in entityTypeConfigurationTypes)
            {
                // The lookup is by the open interface's name, so it returns null for a type that
                // does not implement it (the ! then hides a later failure). It throws
                // AmbiguousMatchException for a type that configures two entity types.
                var entityTypeConfigurationTypeInterface
                    = entityTypeConfigurationType
                        .GetInterface(typeof(IEntityTypeConfiguration<>).Name)!;

                // Closes the method over the configured entity type. A class implementing
                // IEntityTypeConfiguration<Foo> gives ApplyConfiguration<Foo>.
                var applyConfigurationMethodInfoWithGenericParameter =
                    applyConfigurationMethodInfo.MakeGenericMethod(entityTypeConfigurationTypeInterface
                        .GenericTypeArguments[0]);


                // The factory builds the instance instead of the model builder, and the reflected
                // call then passes it as the single argument. Exceptions thrown inside Configure
                // surface wrapped in a TargetInvocationException.
                var entityTypeConfiguration = entityTypeConfigurationFactory.Create(entityTypeConfigurationType);
                applyConfigurationMethodInfoWithGenericParameter.Invoke(builder, [entityTypeConfiguration]);
            }
        }

    public static void ConfigureEntityTypeConfigurations(this ModelBuilder modelBuilder, DbContextOptions options)
    {
        // The extension-configuration entity type is kept only when at least one extension
        // configuration type is registered. Otherwise it is filtered out on both paths below.
        var shouldIncludeExtensionEntityType = DocumentTypeExtensionMethods.ExtensionConfigurationEntityTypeConfigurations.Any();

        var coreAssembly = typeof(CoreAssemblyMarker).Assembly;

        var factory = options.FindExtension<JsonConverterOptionsExtension>();
        // Without the extension, EF scans the core assembly itself and instantiates only
        // configuration types that have a parameterless constructor.
        if (factory == null)
        {
            // DesignTime migrations support
            modelBuilder.ApplyConfigurationsFromAssembly(coreAssembly,
                t => shouldIncludeExtensionEntityType || t != typeof(ExtensionConfigurationDocumentEntityTypeConfiguration));
            return;
        }

        // Only factory types from the core assembly pass the filter; the extension configuration
        // types are appended afterwards.
        var types = factory.Factory.EntityTypeConfigurationTypes
            .Where(t => t.Assembly == coreAssembly && (shouldIncludeExtensionEntityType || t != typeof(ExtensionConfigurationDocumentEntityTypeConfiguration)))
            .Concat(DocumentTypeExtensionMethods.ExtensionConfigurationEntityTypeConfigurations)
            .ToArray();

        ApplyConfigurations(modelBuilder, factory.Factory, types);
    }

    public static void ConfigureMasterKeyEncryption(this ModelBuilder modelBuilder, DbContextOptions options)
    {
        // Nothing is changed when the extension or its encryption service is absent, so the
        // converters set by conventions stay in place.
        if (options.FindExtension<MasterKeyEncryptionOptionsExtension>()?.MasterKeyEncryption is IMasterKeyEncryption masterKeyEncryption)
        {
            var sensitiveStringValueConverter = new SensitiveStringValueConverter(masterKeyEncryption);
            // Matching is on the exact CLR type, so a property declared as a different or derived
            // type keeps its earlier converter. One converter instance is shared by every matched
            // property.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties()
                             .Where(p => p.ClrType == typeof(SensitiveString)))
                {
                    property.SetValueConverter(sensitiveStringValueConverter);
                }
            }

            var sensitiveByteArrayConverter = new SensitiveByteArrayValueConverter(masterKeyEncryption);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties()
                             .Where(p => p.ClrType == typeof(SensitiveByteArray)))
                {
                    property.SetValueConverter(sensitiveByteArrayConverter);
                }
            }

            var sensitiveStringArrayValueConverter = new SensitiveStringArrayValueConverter(masterKeyEncryption);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties()
                             .Where(p => p.ClrType == typeof(SensitiveStringArray)))
                {
                    property.SetValueConverter(sensitiveStringArrayValueConverter);
                }
            }
        }
    }

    public static void HasParameters(
        this DbFunctionBuilder dbFunctionBuilder, IEnumerable<(string Name, RelationalTypeMapping TypeMapping)> parameterTypeMapping)
    {
        // Each listed name is resolved on the function builder, and its metadata type mapping is
        // overwritten with the paired mapping.
        foreach (var (name, typeMapping) in parameterTypeMapping)
        {
            dbFunctionBuilder.HasParameter(name)
                .Metadata.TypeMapping = typeMapping;
        }
    }
}
