/*
 * Builds the Nevermore relational mappings from three sources: every concrete, non-generic
 * DocumentMap in the assembly that holds ProjectMap, a fixed list of configuration-document
 * mappings, and one mapping per IConfigurationDocumentMapper from extensions. StaticMappings holds
 * only the first two sets and is built once when the type is initialised. GetMappings builds a
 * fresh set on each call and installs the extension mappings on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore.Mapping;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Upgrades;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.RelationalStorage
{
    public class RelationalMappingsFactory
    {
        private readonly IEnumerable<IConfigurationDocumentMapper> mappersInExtensions;
        private readonly ILog log;

        public RelationalMappingsFactory(IEnumerable<IConfigurationDocumentMapper> mappersInExtensions, ILog log)
        {
            this.mappersInExtensions = mappersInExtensions;
            this.log = log;
        }

        /// <summary>
        /// Each call creates new map instances, so every caller gets its own independent
        /// RelationalMappings.
        /// </summary>
        static RelationalMappings GetStaticMappings()
        {
            var mappings = new RelationalMappings();

            // Each matched type needs a public parameterless constructor; otherwise
            // Activator.CreateInstance throws and the whole scan fails.
            var documentMaps =
                typeof(ProjectMap)
                    .Assembly.GetTypes()
                    .Where(type => typeof(DocumentMap).IsAssignableFrom(type))
                    .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                    .Select(type => Activator.CreateInstance(type) as DocumentMap)
                    .ToList();
            mappings.Install(documentMaps);

            // License and SmtpConfiguration pass a fixed document id, and the other entries use
            // the ConfigurationMapping default.
            mappings.Install(new DocumentMap[]
            {
                new ConfigurationMapping<UpgradeAvailability>(),
                new ConfigurationMapping<ScheduleConfiguration>(),
                new ConfigurationMapping<License>(License.CurrentId),
                new ConfigurationMapping<BuiltInRepositoryConfiguration>(),
                new ConfigurationMapping<ActivityLogStorageConfiguration>(),
                new ConfigurationMapping<SmtpConfiguration>(SmtpConfiguration.SingletonId),
                new ConfigurationMapping<MaintenanceConfiguration>(),
                new ConfigurationMapping<ArtifactStorageConfiguration>(),
                new ConfigurationMapping<FeaturesConfiguration>(),
                new ConfigurationMapping<ServerConfiguration>(),
                new ConfigurationMapping<UpgradeConfiguration>(),
                new ConfigurationMapping<CertificateConfiguration>(),
                new ConfigurationMapping<LetsEncryptConfiguration>(),
                new ExtensionConfigurationMapping<ExtensionConfigurationDocument>()
            });

            return mappings;
        }

        /// <summary>
        /// This is evaluated during type initialisation, so a failure while building surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        public static RelationalMappings StaticMappings = GetStaticMappings();

        public RelationalMappings GetMappings()
        {
            var mappings = GetStaticMappings();

            mappings.Install(mappersInExtensions.Select(
                m =>
                {
                    var typeToMap = m.GetTypeToMap();
                    var mapperType = typeof(ConfigurationMapping<>);

                    // A type derived from ExtensionConfigurationDocument gets the extension
                    // mapping and any other type gets the plain one. For example, a derived type
                    // Foo yields ExtensionConfigurationMapping<Foo>.
                    if (typeof(ExtensionConfigurationDocument)
                        .IsAssignableFrom(typeToMap))
                    {
                        mapperType = typeof(ExtensionConfigurationMapping<>);
                    }

                    log.Verbose($"Configuring document mapping for {typeToMap.Name}");

                    // The Select is lazy, so the log line and the instantiation happen only as
                    // Install enumerates the sequence.
                    return (DocumentMap)Activator.CreateInstance(mapperType.MakeGenericType(typeToMap));
                }));

            return mappings;
        }
    }
}
