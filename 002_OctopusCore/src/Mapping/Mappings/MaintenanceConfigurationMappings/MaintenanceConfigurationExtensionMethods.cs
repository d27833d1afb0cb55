/*
 * Maps the maintenance configuration to its API resource. The resource holds its id, whether
 * maintenance mode is on, the last-modified details from metadata, and a self link to the system
 * maintenance configuration route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.MaintenanceConfigurationMappings
{
    public static class MaintenanceConfigurationExtensionMethods
    {
        public static MaintenanceConfigurationResource ToMaintenanceConfigurationResource(
            this MaintenanceConfiguration source)
        {
            var metadata = source.GetMetadata();
            // IsInMaintenanceMode is the only configuration value; the other members are identity,
            // audit and link data.
            return new MaintenanceConfigurationResource
            {
                Id = source.Id,
                IsInMaintenanceMode = source.IsInMaintenanceMode,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().MaintenanceConfiguration.Template, new { }))
            };
        }
    }
}
