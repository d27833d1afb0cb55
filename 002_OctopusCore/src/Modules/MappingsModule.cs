/*
 * Registers with Autofac the Nevermore DocumentMap instances that map stored documents to model
 * classes. Assembly scanning picks up each closed DocumentMap<> type in the assembly holding
 * ProjectMap. Explicit registrations then add one configuration mapping per settings type.
 * Services registered as IConfigurationDocumentMapper become further DocumentMaps through an
 * adapter, which closes the open generic mapping over each mapper's document type. A consumer
 * resolving all DocumentMaps therefore receives the scanned, explicit and adapted maps together.
 */
using System.Reflection;
using Autofac;
using Nevermore.Mapping;
using Octopus.Core.Authentication;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.RelationalStorage;
using Octopus.Core.WebPortal;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Modules
{
    public class MappingsModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Wire up entity type maps, which are mappings from database rows to business model classes
            builder.RegisterAssemblyTypes(typeof(ProjectMap).Assembly)
                .AsClosedTypesOf(typeof(DocumentMap<>))
                .As<DocumentMap>()
                .AsImplementedInterfaces();

            // Register types derived from ConfigurationMapping<T> as DocumentMaps
            // so Nevermore is aware of the configuration objects which are stored in Configuration table
            builder.Register((context) => new ConfigurationMapping<UpgradeAvailability>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<ScheduleConfiguration>()).As<DocumentMap>();
            // License and SMTP settings are built with an id constant taken from their own model
            // type, while the other settings types use the parameterless constructor.
            builder.Register((context) => new ConfigurationMapping<License>(License.CurrentId)).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<BuiltInRepositoryConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<ActivityLogStorageConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<SmtpConfiguration>(SmtpConfiguration.SingletonId)).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<MaintenanceConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<ArtifactStorageConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<FeaturesConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<ServerConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<UpgradeConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<CertificateConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<LetsEncryptConfiguration>()).As<DocumentMap>();
            builder.Register((context) => new ConfigurationMapping<PerformanceConfiguration>()).As<DocumentMap>();

            // Extension configuration documents have a reserved type prefix, and an open ended range of 
            // sub types, so we can't use the generic mapping.
            builder.Register((context) => new ExtensionConfigurationMapping<CalvaDor.Extensibility.Extensions.Infrastructure.Configuration.ExtensionConfigurationDocument>()).As<DocumentMap>();

            // This is the list of IConfigurationDocumentMappers that are explicitly defined as services
            builder.RegisterType<WebPortalConfigurationMapping>().As<IConfigurationDocumentMapper>().InstancePerDependency();
            // Instance per dependency means each resolution creates a new mapper, and the adapter
            // below turns each of those instances into its own DocumentMap.
            builder.RegisterType<AuthenticationConfigurationMapping>().As<IConfigurationDocumentMapper>().InstancePerDependency();
            builder.RegisterType<DynamicWorkerPoolConfigurationMapping>().As<IConfigurationDocumentMapper>().InstancePerDependency();

            // Register the generic configuration mapping, and an adapter to resolve to specific mappings
            builder.RegisterGeneric(typeof(ConfigurationMapping<>));
            // These open generic registrations are what the adapter's Resolve call depends on;
            // without them, resolving a constructed mapping type would fail with a
            // component-not-registered error.
            builder.RegisterGeneric(typeof(ExtensionConfigurationMapping<>));
            // Autofac applies this adapter to every IConfigurationDocumentMapper registration, so
            // each of the three mappers above contributes one extra DocumentMap to the set.
            builder.RegisterAdapter<IConfigurationDocumentMapper, DocumentMap>((context, mapper) =>
            {
                var documentType = mapper.GetTypeToMap();

                // If the mapper's GetTypeToMap returns ExtensionConfigurationDocument or a
                // subclass, the mapping is ExtensionConfigurationMapping of that type; any other
                // type T gets ConfigurationMapping<T>.
                var mapperType = typeof(CalvaDor.Extensibility.Extensions.Infrastructure.Configuration.ExtensionConfigurationDocument).IsAssignableFrom(documentType)
                    ? typeof(ExtensionConfigurationMapping<>)
                    : typeof(ConfigurationMapping<>);

                // MakeGenericType closes the chosen open generic over the document type, and
                // Resolve builds it through the generic registration above, which gives a new
                // instance per call.
                return (DocumentMap)context.Resolve(mapperType.MakeGenericType(documentType));
            });
        }
    }
}
