/*
 * Presents the archive size limits as a configuration set that requires the ConfigureServer
 * permission. The configuration values come straight from the store in bytes. The resource shows
 * the same limits in gigabytes: reads divide by 2^30, and writes multiply back before overriding
 * the stored limits.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Resources;
using Octopus.Core.Resources.ArchiveLimits;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Configuration.ArchiveLimits
{
    class ArchiveLimitConfigurationSettingsProvider : ConfigurationSettingsProvider<ArchiveLimitConfiguration, ArchiveLimitConfigurationResource, IArchiveLimitConfigurationStore>, IRequiresPermission
    {
        public ArchiveLimitConfigurationSettingsProvider(IArchiveLimitConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
        }

        /// <summary>
        /// This is the store's singleton Id, so the set addresses the single stored archive limit
        /// document.
        /// </summary>
        public override string Id => ArchiveLimitConfigurationStore.SingletonId;

        public override string ConfigurationSetName => "Archive Limits";
        public override string Description => "Archive limit settings";
        public Permission RequiredSystemPermission => Permission.ConfigureServer;


        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken ct)
        {
            return ValueTask.FromResult(new List<IConfigurationValue>
            {
                new ConfigurationValue<long>("Octopus.ArchiveLimits.CalvaDorBytes", ConfigurationDocumentStore.GetCalvaDorLimitBytes(), true, "The maximum size (in gigabytes) an archive can decompress to on Calvador"),
                new ConfigurationValue<long>("Octopus.ArchiveLimits.DeploymentPackageBytes", ConfigurationDocumentStore.GetDeploymentPackageLimitBytes(), true, "The maximum size (in gigabytes) an archive can decompress to on deployment targets"),
            });
        }

        protected override ArchiveLimitConfigurationResource MapToResource(ArchiveLimitConfiguration model)
        {
            // Integer division by 2^30 truncates. For example, 1610612736 bytes (1.5 GiB) shows as
            // 1, and any limit below 1073741824 bytes shows as 0.
            return new ArchiveLimitConfigurationResource
            {
                Id = model.Id,
                CalvaDorGigabytes = model.CalvaDorBytes / 1073741824,
                DeploymentPackageGigabytes = model.DeploymentPackageBytes / 1073741824
            };
        }

        protected override void ModifyModel(ArchiveLimitConfigurationResource resource, ArchiveLimitConfiguration model)
        {
            // The long literal makes the product long, so 2 gigabytes becomes 2147483648 bytes,
            // past int's maximum, without wrapping. Saving a resource that was read from a 1.5 GiB
            // limit stores exactly 1073741824.
            model.OverrideCalvaDor(resource.CalvaDorGigabytes * 1073741824L);
            model.OverrideDeploymentPackage(resource.DeploymentPackageGigabytes * 1073741824L);
        }
    }
}
