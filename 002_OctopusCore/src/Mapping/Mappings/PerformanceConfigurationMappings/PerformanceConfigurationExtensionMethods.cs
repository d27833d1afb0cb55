/*
 * Maps the performance configuration to its API resource. The resource carries the default
 * dashboard render mode, the last-modified details and a self link to the system performance
 * configuration route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Configuration.Performance;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.PerformanceConfigurationMappings
{
    public static class PerformanceConfigurationExtensionMethods
    {
        public static PerformanceConfigurationResource ToPerformanceConfigurationResource(
            this PerformanceConfiguration source)
        {
            var metadata = source.GetMetadata();
            // The last-modified values come from the document metadata fetched just above, not
            // from fields of the configuration itself.
            return new PerformanceConfigurationResource
            {
                Id = source.Id,
                DefaultDashboardRenderMode = source.DefaultDashboardRenderMode,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().PerformanceConfiguration.Template, new { }))
            };
        }
    }
}
